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
using UnityEngine.AI;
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
/// HIDE objective: drag the just-killed victim to the drop-zone.
/// On arrival the drag is stopped and the corpse is dealt with: left in
/// place (found dead) for an altar kill, otherwise hidden (reported missing).
/// If the corpse sits off the NavMesh for 6s straight the hide fails.
/// </summary>
internal static class BodyDragManager
{
    // The drag zone is picked up to HideDistance away from the body,
    // preferring the farthest reachable, open spot.
    private const float HideDistance = 110f;
    /// <summary>
    /// Slack passed to HideZone.Contains when testing whether the body is inside the drop zone.
    /// </summary>
    private const float Margin = 0.5f;
    /// <summary>Passive Re-ensure draggable cadence (seconds).</summary>
    private const float ReEnsureEvery = 1f;
    /// <summary>Soft-unreachable seconds before the hide fails.</summary>
    private const float WaterFailSeconds = 6f;

    private static Il2CppScheduleOne.NPCs.NPC _body;
    private static Vector3 _deathPos;
    private static bool _active;
    private static float _ensureTimer;
    private static float _unreachableTimer;
    /// <summary>
    /// Instance IDs of corpses already dropped in a zone. FindTargetDeadBody skips them, so a
    /// hidden body is never resolved as the target again. Only Reset clears it.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> _disposed = new System.Collections.Generic.HashSet<int>();

    /// <summary>Zone box size: wide on X, deep on Z, modest height.</summary>
    private static readonly Vector3 ZoneSize = new Vector3(2.4f, 1.4f, 2.4f);

    public static bool Active => _active;

    /// <summary>True after a HIDE objective FAILED (unreachable for 6s).</summary>
    public static bool Failed { get; private set; }

    /// <summary>Cancel everything for a fresh night (also clears the failed flag).</summary>
    public static void Reset()
    {
        _active = false;
        Failed = false;
        _body = null;
        _ensureTimer = 0f;
        _unreachableTimer = 0f;
        _disposed.Clear();
        // Zone removal runs after the fields are cleared and its errors are swallowed, so the
        // reset state holds even if removal throws.
        try { HideZone.Remove(); } catch { }
    }

    /// <summary>True if this corpse was already disposed of in a drop zone.</summary>
    public static bool IsDisposed(Il2CppScheduleOne.NPCs.NPC npc)
    {
        if (npc == null) return false;
        // Any failure reads as not disposed.
        try { return _disposed.Contains(npc.GetInstanceID()); }
        catch { return false; }
    }

    /// <summary>True when <paramref name="npc"/> is the current hide-drag
    /// target — either cached, or identified by the current target name.</summary>
    public static bool IsActiveTarget(Il2CppScheduleOne.NPCs.NPC npc)
    {
        if (!_active || npc == null) return false;
        try
        {
            var b = _body;
            // Native pointers are compared because two managed Il2Cpp wrappers of one object need
            // not be the same reference. The name fallback covers a null cache, as after Resume.
            if (b != null && b.Pointer == npc.Pointer) return true;
            return NpcIdentity.Matches(npc, PsychoState.CurrentTargetName);
        }
        catch { return false; }
    }

    /// <summary>
    /// Start the objective for <paramref name="npc"/> whose body lies at
    /// <paramref name="deathPos"/>. Ensures the corpse is draggable.
    /// </summary>
    public static void Begin(Il2CppScheduleOne.NPCs.NPC npc, Vector3 deathPos)
    {
        _body = npc;
        _deathPos = deathPos;
        _active = true;
        Failed = false;
        _unreachableTimer = 0f;
        // The timer starts full because EnsureDraggable runs just below, so the first passive
        // re-ensure comes one period later.
        _ensureTimer = ReEnsureEvery;

        EnsureDraggable(npc);

        // Begin always picks a fresh spot and overwrites any stored HidePos. EnsureZone picks one
        // only when HidePos is zero.
        PsychoState.HidePos = ChooseHideSpot(deathPos);
        EnsureZone();
        PPLog.Debug("Hide objective: drag the body to " + PsychoState.HidePos);
    }

    /// <summary>
    /// Re-arm the hide objective: the body is resolved again from the
    /// marked position and the drop zone respawns at the stored HidePos.
    /// </summary>
    public static void Resume()
    {
        _active = true;
        Failed = false;
        // Resume has no NPC handle. ResolveBody later finds the nearest matching dead NPC to
        // MarkedPos, which also anchors ChooseHideSpot if HidePos is zero.
        _body = null;
        _deathPos = PsychoState.MarkedPos;
        _ensureTimer = ReEnsureEvery;
        _unreachableTimer = 0f;
        EnsureZone();
    }

    /// <summary>Abort the objective and remove the drop zone.</summary>
    public static void Cancel()
    {
        _active = false;
        Failed = false;
        _body = null;
        try { HideZone.Remove(); } catch { }
    }

    /// <summary>
    /// Drive the objective while active. Returns true on the frame the
    /// body is disposed.
    /// </summary>
    public static bool Tick(float dt)
    {
        if (!_active) return false;

        // Passive re-ensure of the draggable state.
        _ensureTimer -= dt;
        if (_ensureTimer <= 0f)
        {
            // The timer is set back to a full period rather than incremented, so one long frame
            // triggers at most one re-ensure.
            _ensureTimer = ReEnsureEvery;
            // Respawn the zone if it vanished.
            if (!HideZone.Active) EnsureZone();
            // ResolveBody may return null; EnsureDraggable ignores null.
            EnsureDraggable(ResolveBody());
        }

        // No zone, nothing to drop onto.
        if (!HideZone.Active) return false;

        // While no body resolves, the unreachable timer neither grows nor resets.
        if (!TryBodyPos(out Vector3 bodyPos)) return false;

        // Soft unreachable phase: no NavMesh near the corpse (or the corpse
        // far below it) for 6s straight fails the hide.
        if (NavMesh.SamplePosition(bodyPos, out NavMeshHit nmHit, 2.50f, NavMesh.AllAreas)
            && bodyPos.y >= nmHit.position.y - 1.5f)
        {
            _unreachableTimer = 0f;
        }
        else
        {
            // Only consecutive unreachable time counts, because one reachable frame zeroes the
            // timer. The body counts as unreachable when no mesh lies within 2.5 m or it is over
            // 1.5 m below the sampled point, e.g. body at y=3 with mesh at y=5. At 60 fps, 6 s is
            // about 360 frames.
            _unreachableTimer += dt;
            if (_unreachableTimer >= WaterFailSeconds)
            {
                // Failed stays set until Begin, Resume, Cancel or Reset clears it, and later Ticks
                // return false at once.
                _active = false;
                Failed = true;
                PPLog.Debug("Drag body unreachable (water/void) for " + WaterFailSeconds + "s -> hide FAILED.");
                return false;
            }
        }

        if (HideZone.Contains(bodyPos, Margin))
        {
            // True is returned on this frame only, since _active goes false right after.
            DisposeBody();
            HideZone.Remove();
            _active = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Spawn the drop zone at the stored HidePos, choosing one first if
    /// none is set. Altar kills use the altar colour.
    /// </summary>
    private static void EnsureZone()
    {
        Vector3 hPos = PsychoState.HidePos;
        // Vector3.zero means no spot has been chosen yet, so a stored spot exactly at the origin
        // would be re-picked.
        if (hPos == Vector3.zero)
        {
            hPos = ChooseHideSpot(_deathPos);
            PsychoState.HidePos = hPos;
        }
        // The colour is fixed at spawn time, so a changed kill type shows only after a respawn.
        Color zColor = PsychoState.CurrentKill == KillType.Altar
            ? HideZone.AltarColor : HideZone.HideColor;
        HideZone.Spawn(hPos, ZoneSize, zColor);
    }

    /// <summary>
    /// Resolve the corpse owner: cached NPC first, then the nearest dead
    /// NPC matching the target name.
    /// </summary>
    private static Il2CppScheduleOne.NPCs.NPC ResolveBody()
    {
        var b = _body;
        // The gameObject test uses Unity's overloaded null check, so a destroyed NPC falls through
        // to a fresh search.
        try { if (b != null && b.gameObject != null) return b; }
        catch { }
        b = FindTargetDeadBody(_deathPos);
        // Only a found body replaces the cache, so a failed search leaves _body as it was and the
        // search repeats on the next call.
        if (b != null) _body = b;
        return b;
    }

    /// <summary>Current corpse center, resolving the handle if needed.</summary>
    private static bool TryBodyPos(out Vector3 pos)
    {
        pos = Vector3.zero;
        var npc = ResolveBody();
        if (npc == null) return false;
        try
        {
            var av = npc.Avatar;
            // The avatar centre point is preferred. The transform position is used when there is
            // no avatar or reading it throws.
            if (av != null) { pos = av.CenterPoint; return true; }
        }
        catch { }
        try { pos = npc.transform.position; return true; }
        catch { return false; }
    }

    /// <summary>Stop the drag, mark the corpse disposed, then either leave
    /// it at the altar (found dead) or hide it (reported missing).</summary>
    private static void DisposeBody()
    {
        var npc = ResolveBody();
        try
        {
            // Both the ragdoll's own drag and the DragManager drag are stopped, so the player lets
            // go before the body is hidden.
            var rag = npc != null && npc.Movement != null ? npc.Movement.RagdollDraggable : null;
            if (rag != null) rag.StopDragging();
        }
        catch { }
        try
        {
            var dm = NetworkSingleton<DragManager>.Instance;
            if (dm != null && dm.IsDragging) dm.StopDragging(Vector3.zero);
        }
        catch { }

        // The drag stops above run even when no NPC resolves.
        if (npc == null) return;

        // The ID is recorded before either outcome, so altar and hidden bodies alike drop out of
        // later searches.
        try { _disposed.Add(npc.GetInstanceID()); } catch { }

        if (PsychoState.CurrentKill == KillType.Altar)
        {
            // Altar kill: the body is left in place, to be found dead.
            try { KillRegistry.RecordDead(npc, PsychoState.HidePos); }
            catch { }
            try { NotifyHelper.Banner("Left at Zahir's mark — they will be FOUND DEAD.", 5f); }
            catch { }
            PPLog.Debug("Body delivered to the altar — left (found dead).");
            return;
        }

        // The body is hidden, not destroyed, so it stays in NPCRegistry; _disposed keeps it out of
        // target searches.
        try { npc.SetVisible_Networked(false); } catch { }
        try { KillRegistry.RecordMissing(npc, PsychoState.HidePos); } catch { }
        try { NotifyHelper.Banner("The body vanishes into the dark — they'll be reported MISSING.", 5f); } catch { }
        PPLog.Debug("Body hidden in the zone — disposed.");
    }

    /// <summary>Guarantee the corpse ragdoll is actually draggable.</summary>
    private static void EnsureDraggable(Il2CppScheduleOne.NPCs.NPC npc)
    {
        try
        {
            if (npc == null) return;

            var movement = npc.Movement;
            if (movement != null)
            {
                // Rigidbodies are also made non-kinematic, because kinematic rigidbodies are not
                // moved by physics forces.
                try { movement.SetRagdollDraggable(true); }
                catch { }
            }

            var av = npc.Avatar;
            var rbs = av != null ? av.RagdollRBs : null;
            if (rbs != null)
            {
                for (int i = 0; i < rbs.Length; i++)
                {
                    // Each rigidbody has its own try, so one failure does not skip the rest.
                    try { if (rbs[i] != null) rbs[i].isKinematic = false; }
                    catch { }
                }
            }
        }
        catch (System.Exception e)
        {
            PPLog.Warn("BodyDragManager.EnsureDraggable: " + e.Message);
        }
    }

    /// <summary>
    /// Drop-zone pick: candidates fan around the away direction on rings
    /// from HideDistance inward; each must be reachable on the NavMesh, have
    /// a complete path from the body and not be enclosed. The farthest
    /// valid candidate wins.
    /// </summary>
    private static Vector3 ChooseHideSpot(Vector3 deathPos)
    {
        Vector3 away = AwayDir(deathPos);
        // The rings step 22 m inward from HideDistance. Ten offsets give 40 candidates, each
        // costing up to a ground snap, a NavMesh sample, a path and five raycasts.
        float[] rings = { HideDistance, 88f, 66f, 44f };
        float[] offs = { 0f, 30f, -30f, 60f, -60f, 90f, -90f, 135f, -135f, 180f };

        Vector3 best = Vector3.zero;
        float bestScore = -1f;
        for (int ri = 0; ri < rings.Length; ri++)
        {
            for (int oi = 0; oi < offs.Length; oi++)
            {
                Vector3 dir = Quaternion.Euler(0f, offs[oi], 0f) * away;
                Vector3 candidate = deathPos + dir * rings[ri];

                Vector3 sample;
                // If ground snap fails, the raw candidate is sampled instead, within a 3 m NavMesh
                // radius.
                if (!GroundSnap(candidate, out sample)) sample = candidate;
                if (!Reachable(sample, out Vector3 mhit)) continue;
                // The path is tested from the death position, not from where the body lies now.
                if (!HasNavPath(deathPos, mhit)) continue;
                if (IsEnclosed(mhit)) continue;

                // Only squared distance counts, not direction. A 180° candidate at 110 m beats a
                // 0° one at 88 m. The strict > keeps the first of equal scores.
                float score = (mhit - deathPos).sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = mhit; }
            }
        }
        // Starting at -1, any valid candidate at nonzero distance beats this check.
        if (bestScore > 0f) return best;

        // Last resort: straight-away spot by distance.
        Vector3 fallback = deathPos + away * 6f;
        if (GroundSnap(fallback, out Vector3 fallbackSample) && Reachable(fallbackSample, out Vector3 fallbackHit))
            return fallbackHit;
        // Returning deathPos places the zone on the body itself.
        return deathPos;
    }

    /// <summary>Escape heading: away from the closest living NPC, else from
    /// the player, else forward.</summary>
    private static Vector3 AwayDir(Vector3 deathPos)
    {
        Vector3 dir = Vector3.forward;
        try
        {
            // Only NPCs within 30 m are considered; beyond that the player is the reference.
            Il2CppScheduleOne.NPCs.NPC near = FindNearestLivingNpc(deathPos, 30f);
            Vector3 refPos = Vector3.zero;
            bool have = false;
            if (near != null)
            {
                try { refPos = near.transform.position; have = true; }
                catch { }
            }
            if (!have)
            {
                try { var local = Player.Local; if (local != null) { refPos = local.transform.position; have = true; } }
                catch { }
            }
            if (have)
            {
                Vector3 f = deathPos - refPos;
                f.y = 0f;
                // Under 0.1 m of horizontal separation the direction is unstable, so forward is
                // kept.
                if (f.sqrMagnitude > 0.01f) dir = f.normalized;
            }
        }
        catch { }
        return dir;
    }

    /// <summary>Ground snap via the shared GroundGraffiti.TryGroundSnap.</summary>
    private static bool GroundSnap(Vector3 anchor, out Vector3 hit)
    {
        try { return GroundGraffiti.TryGroundSnap(anchor, out hit); }
        catch { hit = anchor; return false; }
    }

    /// <summary>NavMesh reachability (+ on-mesh snap position out).</summary>
    private static bool Reachable(Vector3 point, out Vector3 onMesh)
    {
        onMesh = point;
        try
        {
            if (NavMesh.SamplePosition(point, out NavMeshHit h, 3f, NavMesh.AllAreas))
            {
                onMesh = h.position;
                return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>Enclosure test: a ceiling within 8m over the spot, or a wall
    /// within 1.6m in any of the four directions at chest height.</summary>
    private static bool IsEnclosed(Vector3 point)
    {
        try
        {
            Vector3 up = Vector3.up;
            // The ray starts 0.5 m up so the ground under the spot isn't hit. It tests all layers
            // and ignores triggers. Any roof within 8 m marks the spot enclosed.
            if (Physics.Raycast(point + up * 0.5f, up, 8f,
                    ~0, QueryTriggerInteraction.Ignore))
                return true;

            Vector3 chest = point + up * 0.6f;
            bool walled = false;
            // One hit in any axis direction marks the spot enclosed, so a spot beside a single
            // wall is rejected. Diagonals are not tested.
            if (Physics.Raycast(chest, Vector3.forward, 1.6f, ~0, QueryTriggerInteraction.Ignore)) walled = true;
            if (Physics.Raycast(chest, Vector3.back, 1.6f, ~0, QueryTriggerInteraction.Ignore)) walled = true;
            if (Physics.Raycast(chest, Vector3.right, 1.6f, ~0, QueryTriggerInteraction.Ignore)) walled = true;
            if (Physics.Raycast(chest, Vector3.left, 1.6f, ~0, QueryTriggerInteraction.Ignore)) walled = true;
            return walled;
        }
        catch { }
        return false;
    }

    /// <summary>Plain NavMesh path between two points (true = complete).</summary>
    private static bool HasNavPath(Vector3 a, Vector3 b)
    {
        try
        {
            NavMeshPath path = new NavMeshPath();
            // CalculatePath can succeed with a partial path; only a complete one is accepted.
            if (NavMesh.CalculatePath(a, b, NavMesh.AllAreas, path))
                return path.status == NavMeshPathStatus.PathComplete;
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Conscious, not dead, non-Zahir NPC nearest to pos within
    /// <paramref name="maxDist"/>.
    /// </summary>
    private static Il2CppScheduleOne.NPCs.NPC FindNearestLivingNpc(Vector3 pos, float maxDist)
    {
        Il2CppScheduleOne.NPCs.NPC best = null;
        // Squared distances are compared, so a 30 m limit is 900.
        float bestD = maxDist * maxDist;
        try
        {
            var list = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var n = list[i];
                if (n == null) continue;
                if (ZahirNPC.IsZahir(n)) continue;
                bool alive = false;
                // A conscious NPC with no Health component counts as alive.
                try { alive = n.IsConscious && (n.Health == null || !n.Health.IsDead); }
                catch { }
                if (!alive) continue;
                Vector3 p;
                try { p = n.transform.position; }
                catch { continue; }
                float d = (p - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = n; }
            }
        }
        catch { }
        return best;
    }

    /// <summary>Nearest dead, not yet disposed, non-Zahir NPC to pos that
    /// matches the current target name (any dead NPC if no name is set).</summary>
    private static Il2CppScheduleOne.NPCs.NPC FindTargetDeadBody(Vector3 pos)
    {
        string target = PsychoState.CurrentTargetName;
        Il2CppScheduleOne.NPCs.NPC best = null;
        // There is no distance limit here; the whole registry is searched.
        float bestD = float.MaxValue;

        try
        {
            var list = Il2CppScheduleOne.NPCs.NPCManager.NPCRegistry;
            if (list == null) return null;
            for (int i = 0; i < list.Count; i++)
            {
                var n = list[i];
                if (n == null) continue;
                if (ZahirNPC.IsZahir(n)) continue;
                if (IsDisposed(n)) continue;

                bool dead = false;
                try { dead = n.Health != null && n.Health.IsDead; }
                catch { }
                if (!dead) continue;

                // With no target name set, any dead, non-disposed NPC qualifies.
                if (!string.IsNullOrEmpty(target) && !NpcIdentity.Matches(n, target)) continue;

                Vector3 p;
                try
                {
                    var av = n.Avatar;
                    p = av != null ? av.CenterPoint : n.transform.position;
                }
                catch
                {
                    try { p = n.transform.position; }
                    catch { continue; }
                }
                float d = (p - pos).sqrMagnitude;
                if (d < bestD) { bestD = d; best = n; }
            }
        }
        catch { }

        return best;
    }
}
