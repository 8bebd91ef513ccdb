using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppFishNet;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace PSYCHOPATH
{
    /// <summary>
    /// Static registry of the floor spray surfaces this mod has spawned. _live and _spawnPositions
    /// are always appended together and cleared together, so index i in one matches index i in the
    /// other. Readers still clamp to the shorter count.
    /// </summary>
    internal static class GroundGraffiti
    {
        /// <summary>
        /// A destroyed surface stays here as a Unity-null entry until ClearAll. Removing it alone
        /// would break the index pairing with _spawnPositions, so readers skip nulls instead.
        /// </summary>
        private static readonly List<GameObject> _live = new List<GameObject>();
        // World position per live surface (parallel to _live) — used by RitualCircleNear / GetBodyPositions.
        private static readonly List<Vector3> _spawnPositions = new List<Vector3>();

        /// <summary>
        /// Set by QueueRestore and consumed once by TickRestore; null means no restore is pending.
        /// A second QueueRestore before the delay runs out replaces the first list and restarts the
        /// countdown.
        /// </summary>
        private static List<RestoreEntry> _pendingRestore;
        /// <summary>
        /// Counts TickRestore calls, not seconds.
        /// </summary>
        private static int _restoreDelay;
        private static List<PendingSettle> _pendingSettle;
        /// <summary>
        /// One poll clock shared by every pending body, so each poll window is added to all of them
        /// at once.
        /// </summary>
        private static float _settlePoll;

        /// <summary>
        /// This value is not read anywhere. TickSettle compares against the literal 0.0144 (0.12
        /// squared), so changing this constant alone changes nothing.
        /// </summary>
        private const float SettleMoveEps = 0.12f;
        private const float SettleStable = 0.6f;
        /// <summary>
        /// Total seconds cap. A body that keeps moving fires at most about 5 s after queueing, plus
        /// up to one poll window.
        /// </summary>
        private const float SettleMax = 5f;

        public static int LiveCount { get { return _live.Count; } }

        // Spawns a paintable graffiti world surface on the floor under a body. A live `WorldSpraySurface`
        // from the GraffitiManager registry is cloned, then:
        //   (a) repositioned just above the floor (sitting flat via its BottomLeftPoint);
        //   (b) given a fresh Guid (SetGUID) so its drawing is independent of the surface it was copied from;
        //   (c) spawned on the network so every client gets the same editable surface.

        /// <summary>
        /// Spawn one editable floor surface just above the floor under a body position.
        /// `anchor` = the body's world position. We raycast straight down to find the floor and place the
        /// surface slightly above it. Returns silently on any failure (never throws).
        /// </summary>
        public static void SpawnAtBody(Vector3 anchor, Transform ignoreRoot)
        {
            try
            {
                Vector3 floorHit;
                // Passing ignoreRoot stops the body's own colliders from being taken as the floor.
                if (!GroundRaycast(anchor, ignoreRoot, out floorHit))
                {
                    PPLog.Warn("no ground under " + anchor);
                    return;
                }

                // place one editable surface on this floor position
                SpawnEditableSurfaceAt(floorHit, null);
            }
            catch (Exception ex)
            {
                PPLog.Error("SpawnAtBody: " + ex.Message);
            }
        }

        /// <summary>
        /// Queue a floor-surface spawn for a just-dropped body. We wait until the body's position has stopped
        /// changing for a sustained stretch, then spawn at its landed position. Falls back to a max settle
        /// timeout so a body that never comes to rest still gets its surface.
        /// </summary>
        public static void SpawnAtBodySettled(Transform body, Transform ignoreRoot)
        {
            try
            {
                if (body == null) return;
                if (_pendingSettle == null) _pendingSettle = new List<PendingSettle>();
                Vector3 lastPos;
                // Reading the position of a destroyed object can throw; such a body is never
                // queued.
                try { lastPos = body.position; } catch { return; }
                // Both timers start at zero. The earliest fire needs SettleStable of measured
                // stillness: with 0.2 s windows, that is three still polls in a row.
                _pendingSettle.Add(new PendingSettle
                {
                    Body = body, Ignore = ignoreRoot, LastPos = lastPos, StableT = 0f, TotalT = 0f
                });
            }
            catch (Exception ex)
            {
                PPLog.Warn("SpawnAtBodySettled: " + ex.Message);
            }
        }

        /// <summary>Advance every queued settle-spawn; called every frame.
        /// Polls position sparsely (every 0.2 s), measures the movement across the poll window, and once a
        /// body has been stationary for SettleStable seconds (or hit SettleMax total), fires a spawn at its
        /// last position and removes it from the queue.</summary>
        public static void TickSettle(float dt)
        {
            // Returning here keeps _settlePoll from building up while nothing is queued.
            if (_pendingSettle == null || _pendingSettle.Count == 0) return;
            _settlePoll += dt;
            if (_settlePoll < 0.2f) return;     // ~5 Hz poll rate
            // win is the real elapsed time, which can exceed 0.2 on a slow frame. Stillness and
            // the cap therefore count seconds, not polls.
            float win = _settlePoll;
            _settlePoll = 0f;

            // Walk backwards so RemoveAt(i) does not shift entries that have not been visited yet.
            for (int i = _pendingSettle.Count - 1; i >= 0; i--)
            {
                PendingSettle p = _pendingSettle[i];
                p.TotalT += win;
                bool posValid = false;
                Vector3 cur = p.LastPos;
                // A Unity-null or throwing Transform both count as gone; LastPos then keeps the
                // last good reading.
                try { if (p.Body != null) { cur = p.Body.position; posValid = true; } } catch { posValid = false; }
                if (posValid)
                {
                    Vector3 d = cur - p.LastPos;
                    float moveSq = d.sqrMagnitude;
                    // The threshold applies per poll window, not per second. A creep under 0.12
                    // per window still counts as still.
                    if (moveSq < 0.0144f /* SettleMoveEps^2 */) p.StableT += win; else p.StableT = 0f;
                    p.LastPos = cur;
                }
                else p.StableT = SettleStable;     // body destroyed — fire with last known pos

                if (p.StableT >= SettleStable || p.TotalT >= SettleMax)
                {
                    // Removed before spawning, so a spawn that throws cannot fire this entry
                    // again.
                    _pendingSettle.RemoveAt(i);
                    try { SpawnAtBody(p.LastPos, p.Ignore); } catch { }
                }
            }
        }

        /// <summary>Raycasts straight down from an anchor, returns the ground-surface point if a floor is
        /// under it, false otherwise.</summary>
        public static bool TryGroundSnap(Vector3 anchor, out Vector3 hit)
        {
            return GroundRaycast(anchor, null, out hit);
        }

        /// <summary>
        /// Shared ground-raycast. Casts straight down from a point above the given anchor and returns the
        /// hit point.
        ///
        /// TWO modes:
        ///   (A) ignoreRoot == null — a single Raycast against all layers; the closest hit wins.
        ///   (B) ignoreRoot != null — RaycastAll and pick the closest hit whose collider's transform is NOT
        ///       ignoreRoot or any descendant, so the body's own colliders are skipped.
        /// If nothing qualifies, returns false.
        /// </summary>
        private static bool GroundRaycast(Vector3 anchor, Transform ignoreRoot, out Vector3 hit)
        {
            // hit starts as the anchor, so on a false return it holds the anchor, not a floor
            // point.
            hit = anchor;
            // The ray starts 1.2 above the anchor and runs 7.2, so it covers 1.2 above to 6 below.
            // Example: anchor y=10 scans y 11.2 down to 4.0.
            Vector3 rayStart = anchor + Vector3.up * 1.2f;
            const float MaxRayLength = 7.2f;

            if (ignoreRoot == null)
            {
                // (A) Mode: simple, any-collider Raycast.
                if (Physics.Raycast(rayStart, Vector3.down, out RaycastHit h, MaxRayLength,
                                    ~0, QueryTriggerInteraction.Ignore))
                {
                    hit = h.point;
                    return true;
                }
                return false;
            }

            // (B) Mode: RaycastAll along the ray; pick the closest hit whose transform is NOT within
            // ignoreRoot's subtree.
            Il2CppStructArray<RaycastHit> hits = Physics.RaycastAll(rayStart, Vector3.down, MaxRayLength,
                                                   ~0, QueryTriggerInteraction.Ignore);
            bool found = false;
            float bestDist = float.MaxValue;
            // RaycastAll returns hits in no set order, so the nearest is chosen by distance.
            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit rh = hits[i];
                Transform ht = rh.collider != null ? rh.collider.transform : null;
                // skip any hit on the root itself or any descendant — that's the body lying in place
                if (ht != null && (ht == ignoreRoot || ht.IsChildOf(ignoreRoot))) continue;
                if (rh.distance < bestDist)
                {
                    bestDist = rh.distance;
                    hit = rh.point;
                    found = true;
                }
            }
            // False when nothing was hit or only ignoreRoot's own colliders were hit.
            return found;
        }

        /// <summary>
        /// Spawn ONE editable floor surface at a floor position.
        ///
        /// • `strokes` null/empty → a BLANK surface to paint on.
        /// • `strokes` non-empty → restore these strokes onto the surface via SerializedGraffitiDrawing +
        ///   SetStrokes + LoadSerializedDrawing(forceCreateNew:false), so painted floor work survives
        ///   save→reload.
        ///
        /// Steps:
        ///   (a) Clone a `WorldSpraySurface`, Instantiate at the surface position.
        ///   (b) SetGUID(Guid.NewGuid()) — independent drawing data.
        ///   (c) ServerManager.Spawn — replicates the surface to all clients.
        ///   (d) Track spawned position + surface GO for ClearAll / snapshot.
        /// </summary>
        public static void SpawnEditableSurfaceAt(Vector3 floorPos, List<int[]> strokes)
        {
            // CO-OP: only the server spawns (surfaces replicate).
            if (!PsychoAuthority.IsServer) { PPLog.Debug("spawn skipped: not server"); return; }
            try
            {
                GraffitiManager gm = NetworkSingleton<GraffitiManager>.Instance;

                var live = gm != null ? gm.WorldSpraySurfaces : null;
                if (live == null || live.Count == 0)
                {
                    PPLog.Warn("no live WorldSpraySurface in the world to clone from — cannot spawn floor surface.");
                    return;
                }
                // The first registered surface is always the template. The clone copies its
                // components and drawing state, hence the fresh GUID and the clear below.
                WorldSpraySurface src = live[0];      // any registered surface as a template
                GameObject srcGo = src.gameObject;

                // (a) clone
                GameObject clone = UnityEngine.Object.Instantiate(srcGo, floorPos, Quaternion.identity)
                                       .Cast<GameObject>();
                clone.name = "PSYCHOPATH_FloorSpraySurface";

                WorldSpraySurface surf = clone.GetComponent<WorldSpraySurface>();
                // BottomLeftPoint is needed to orient the clone. The clone is destroyed here so no
                // untracked object is left behind.
                if (surf == null || surf.BottomLeftPoint == null)
                {
                    PPLog.Warn("clone missing WorldSpraySurface/BottomLeftPoint -> aborting.");
                    UnityEngine.Object.Destroy(clone);
                    return;
                }

                // Rotates the whole clone so BottomLeftPoint.forward points straight up, laying
                // the surface flat whatever the template's orientation.
                Quaternion rotFix = Quaternion.FromToRotation(surf.BottomLeftPoint.forward, Vector3.up);
                clone.transform.rotation = rotFix * clone.transform.rotation;
                Vector3 sitLift = floorPos + Vector3.up * 0.02f;     // just above the floor
                // Runs after the rotation and moves the clone by (sitLift - CenterPoint), so the
                // centre lands 0.02 above the floor hit.
                clone.transform.position = clone.transform.position + (sitLift - surf.CenterPoint);

                // (b) fresh, independent drawing Guid so the clone doesn't share the source's drawing.
                try { surf.SetGUID(Il2CppSystem.Guid.NewGuid()); }
                catch (Exception geEx) { PPLog.Debug("SetGUID: " + geEx.Message); }

                // (c) network it so the surface exists on every client.
                try
                {
                    // A missing NetworkObject or a failed Spawn does not abort: the clone is still
                    // tracked and gets its strokes, only locally.
                    var netObj = clone.GetComponent<Il2CppFishNet.Object.NetworkObject>();
                    if (netObj != null)
                        InstanceFinder.ServerManager.Spawn(netObj, null, default(UnityEngine.SceneManagement.Scene));
                    else
                        PPLog.Warn("clone has no NetworkObject — surface will be local-only.");
                }
                catch (Exception spEx)
                {
                    PPLog.Error("ServerManager.Spawn failed (surface local-only): " + spEx.Message);
                }

                // Strokes are applied after the network spawn.
                if (strokes != null && strokes.Count > 0)
                {
                    // RESTORE path: load the saved strokes onto this surface.
                    ApplyStrokes(surf, strokes);
                }
                else
                {
                    // BLANK path: ensure no leftover drawing shows on a brand-new surface.
                    try { if (surf.DrawingStrokeCount > 0) surf.ClearDrawing(); } catch { }
                }

                // (d) bookkeeping so cleanup / restore work
                _live.Add(clone);
                _spawnPositions.Add(floorPos);

                PPLog.Debug("floor spray surface spawned at " + floorPos
                    + (strokes != null && strokes.Count > 0
                        ? " (with " + strokes.Count + " restored strokes)"
                        : " (equip the spray can and interact to paint)"));
            }
            catch (Exception ex)
            {
                PPLog.Error("SpawnEditableSurfaceAt: " + ex.Message);
            }
        }

        /// <summary>
        /// Apply a list of strokes (each int[6] = sx,sy,ex,ey,color,size) to a freshly-spawned surface:
        /// build SprayStroke structs, wrap them in a SerializedGraffitiDrawing via SetStrokes, then
        /// LoadSerializedDrawing(forceCreateNew:false).
        /// </summary>
        private static void ApplyStrokes(WorldSpraySurface surf, List<int[]> strokes)
        {
            try
            {
                var list = new Il2CppSystem.Collections.Generic.List<SprayStroke>();
                for (int i = 0; i < strokes.Count; i++)
                {
                    // Malformed rows are skipped one by one rather than aborting the whole
                    // drawing.
                    int[] r = strokes[i];
                    if (r == null || r.Length != 6) continue;
                    // The casts keep only the low bits: 70000 as ushort becomes 4464, and 300 as
                    // byte becomes 44. Rows written by CaptureStrokes come from these same fields.
                    var start = new UShort2((ushort)r[0], (ushort)r[1]);
                    var end   = new UShort2((ushort)r[2], (ushort)r[3]);
                    list.Add(new SprayStroke(start, end, (ESprayColor)(byte)r[4], (byte)r[5]));
                }
                // With no valid rows, nothing is loaded and the surface is left as it is.
                if (list.Count == 0) return;

                // A new ScriptableObject is made on each call and is not destroyed here.
                var drawing = ScriptableObject.CreateInstance<SerializedGraffitiDrawing>();
                drawing.SetStrokes(list);
                surf.LoadSerializedDrawing(drawing, false);
            }
            catch (Exception ex)
            {
                PPLog.Error("ApplyStrokes: " + ex.Message);
            }
        }

        /// <summary>
        /// Debug hook: spawn a floor surface 2 m in front of the local player.
        /// </summary>
        public static void DebugSpawnInFrontOfPlayer()
        {
            try
            {
                Player p = Player.Local;
                if (p == null || p.transform == null)
                {
                    PPLog.Warn("debug spawn: no local player");
                    return;
                }
                Transform t = p.transform;
                // The spot is 2 units along the player's forward. SpawnAtBody is given no
                // ignoreRoot, so the first collider below that point counts as floor.
                Vector3 baseAt = t.position + t.forward * 2.0f;
                PPLog.Debug("debug spawn floor surface near " + baseAt);
                SpawnAtBody(baseAt, null);
            }
            catch (Exception ex)
            {
                PPLog.Error("DebugSpawnInFrontOfPlayer: " + ex.Message);
            }
        }

        /// <summary>
        /// "Step on the ring" detector. True when a live spawned floor surface is the WHITE ritual
        /// circle and sits within `radius` of `pos` (3D distance).
        /// </summary>
        public static bool RitualCircleNear(Vector3 pos, float radius)
        {
            // Squared distances avoid a square root: radius 3 gives r2 9. A negative radius
            // squares to the same value, so -3 behaves like 3.
            float r2 = radius * radius;
            int n = Math.Min(_live.Count, _spawnPositions.Count);
            for (int i = 0; i < n; i++)
            {
                GameObject go = _live[i];
                if (go == null) continue;
                // Distance is measured from the recorded floor position, not from the surface's
                // current transform.
                if ((_spawnPositions[i] - pos).sqrMagnitude > r2) continue;
                try
                {
                    WorldSpraySurface surf = go.GetComponent<WorldSpraySurface>();
                    if (IsWhiteRitualCircle(surf)) return true;
                }
                catch { /* property unavailable on that surface — skip it */ }
            }
            return false;
        }

        /// <summary>
        /// True if any spawned floor surface within `radius` of `pos` has at least one stroke painted on it.
        /// </summary>
        public static bool HasPaintNear(Vector3 pos, float radius)
        {
            float r2 = radius * radius;
            int n = Math.Min(_live.Count, _spawnPositions.Count);
            for (int i = 0; i < n; i++)
            {
                GameObject go = _live[i];
                if (go == null) continue;
                if ((_spawnPositions[i] - pos).sqrMagnitude > r2) continue;
                try
                {
                    WorldSpraySurface surf = go.GetComponent<WorldSpraySurface>();
                    if (surf != null && surf.DrawingStrokeCount > 0) return true;
                }
                catch { /* property unavailable on that surface — skip it */ }
            }
            return false;
        }

        /// <summary>World positions of the live spawned floor surfaces.</summary>
        public static List<Vector3> GetBodyPositions()
        {
            var outList = new List<Vector3>();
            int n = Math.Min(_live.Count, _spawnPositions.Count);
            for (int i = 0; i < n; i++)
            {
                if (_live[i] != null) outList.Add(_spawnPositions[i]);
            }
            return outList;
        }

        /// <summary>
        /// True if this WorldSpraySurface holds a painted WHITE ring: at least 5 strokes, a roughly
        /// proportioned drawing, at least 5 white strokes (color value 2), and no more than 45% of the
        /// white strokes in the middle of the drawing.
        /// </summary>
        private static bool IsWhiteRitualCircle(WorldSpraySurface surf)
        {
            try
            {
                // The cheap count check runs before fetching the serialized drawing.
                if (surf == null || surf.DrawingStrokeCount < 5) return false;
                SerializedGraffitiDrawing ser = surf.GetSerializedDrawing();
                var strokes = ser != null ? ser.Strokes : null;
                if (strokes == null || strokes.Count < 5) return false;

                int w = ser.Width, h = ser.Height;
                // Both sides must be at least 40 drawing units. Aspect example: 100x50 gives 2.0
                // and passes, 100x40 gives 2.5 and fails.
                if (w < 40 || h < 40) return false;
                float relative = (float)w / Mathf.Max(1, h);
                if (relative < 0.45f || relative > 2.2f) return false;            // sanity: ring envelope shape

                float cx = w * 0.5f, cy = h * 0.5f;
                // A quarter of the smaller side. Example: a 200x100 drawing gives rInner 25, so a
                // white stroke counts as central when its midpoint is within 25 of (100,50).
                float rInner = Mathf.Min(w, h) * 0.5f * 0.5f;   // half of the half-min dimension
                float rInner2 = rInner * rInner;
                int whiteCount = 0, whiteNearCenter = 0;
                for (int i = 0; i < strokes.Count; i++)
                {
                    SprayStroke sp = strokes[i];
                    // Strokes in other colours are ignored entirely and do not count toward the
                    // five needed.
                    if ((int)sp.Color != 2) continue;   // white strokes only
                    whiteCount++;
                    // cluster check uses the stroke midpoint
                    float mx = (sp.Start.X + sp.End.X) * 0.5f - cx;
                    float my = (sp.Start.Y + sp.End.Y) * 0.5f - cy;
                    if (mx * mx + my * my < rInner2) whiteNearCenter++;
                }
                if (whiteCount < 5) return false;
                // a ring leaves its middle mostly empty
                return whiteNearCenter <= whiteCount * 0.45f;
            }
            catch (Exception ex)
            {
                PPLog.Debug("IsWhiteRitualCircle: " + ex.Message);
                return false;
            }
        }

        /// <summary>Destroy all tracked floor surfaces. Also drains any pending settle-spawns.</summary>
        public static void ClearAll()
        {
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                GameObject go = _live[i];
                if (go != null)
                {
                    // Unity's Destroy is deferred to the end of the frame, but the lists are
                    // cleared at once, so nothing tracked survives this call.
                    try { UnityEngine.Object.Destroy(go); } catch { }
                }
            }
            _live.Clear();
            _spawnPositions.Clear();
            // Pending settles are dropped, not fired.
            try { _pendingSettle?.Clear(); } catch { }
            _settlePoll = 0f;
        }

        // ---------------- save/load persistence ----------------
        // SNAPSHOT: "x,y,z#strokes" entries joined by '|'; strokes "sx,sy,ex,ey,color,size" joined by ';'.
        // RESTORE: a while after a scene load — ParsePacked + SpawnEditableSurfaceAt(+strokes) for each.

        /// <summary>Packs the live surfaces as "x,y,z#strokes|x,y,z#strokes|..." (only entries whose
        /// surface still exists).</summary>
        public static string SnapshotPacked()
        {
            // Destroyed surfaces are left out of the string, so entry order in the string need not
            // match indices in _live.
            int n = Math.Min(_live.Count, _spawnPositions.Count);
            if (n == 0) return "";
            var sb = new StringBuilder();
            bool first = true;
            for (int i = 0; i < n; i++)
            {
                GameObject go = _live[i];
                if (go == null) continue;
                if (!first) sb.Append('|');
                first = false;
                Vector3 p = _spawnPositions[i];
                // "R" with the invariant culture makes floats round-trip and never use ',' as the
                // decimal point, which would break the ',' split in ParsePacked.
                sb.Append(p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
                  .Append(p.z.ToString("R", CultureInfo.InvariantCulture))
                  .Append('#');   // separates the position from the strokes
                // An empty stroke list still writes '#', so "1.5,0,2#" restores as a blank
                // surface.
                sb.Append(CaptureStrokes(go.GetComponent<WorldSpraySurface>()));
            }
            return sb.ToString();
        }

        private static string CaptureStrokes(WorldSpraySurface surf)
        {
            try
            {
                if (surf == null || surf.DrawingStrokeCount <= 0) return "";
                var ser = surf.GetSerializedDrawing();
                var strokes = ser != null ? ser.Strokes : null;
                if (strokes == null || strokes.Count == 0) return "";
                var sb = new StringBuilder();
                for (int i = 0; i < strokes.Count; i++)
                {
                    var s = strokes[i];
                    if (i > 0) sb.Append(';');
                    // Field order must match ApplyStrokes' r[0..5]: sx, sy, ex, ey, color, size.
                    sb.Append(s.Start.X).Append(',').Append(s.Start.Y).Append(',')
                      .Append(s.End.X).Append(',').Append(s.End.Y).Append(',')
                      .Append((int)s.Color).Append(',').Append((int)s.StrokeSize);
                }
                return sb.ToString();
            }
            catch (Exception ex)
            {
                PPLog.Debug("CaptureStrokes: " + ex.Message);
                // On failure the surface is saved blank rather than dropped, so its position still
                // restores.
                return "";
            }
        }

        /// <summary>Queue a restore pass; executed by TickRestore once the scene has settled.</summary>
        public static void QueueRestore(string packed)
        {
            // Null or empty input yields an empty list that still counts as pending. TickRestore
            // then runs ClearAll, so restoring an empty save removes the current surfaces.
            _pendingRestore = ParsePacked(packed);
            _restoreDelay = 0;
        }

        public static void TickRestore()
        {
            if (_pendingRestore == null) return;
            // Calls 1 to 120 return here and the 121st proceeds. If ticked once per frame, that is
            // about 2 s at 60 fps.
            if (_restoreDelay++ < 120) return;   // let the world scene build out before cloning floor surfaces
            var list = _pendingRestore;
            // Cleared before spawning so the restore runs only once. ClearAll first makes the
            // restore replace rather than add to the live surfaces. On a non-server every spawn
            // returns early, so only the clear has effect.
            _pendingRestore = null;
            ClearAll();
            for (int i = 0; i < list.Count; i++)
                SpawnEditableSurfaceAt(list[i].Pos, list[i].Strokes);
            // The logged count is parsed entries, not surfaces actually spawned.
            PPLog.Debug("restored " + list.Count + " floor spray surface(s) from save");
        }

        private sealed class RestoreEntry
        {
            public Vector3 Pos;
            public List<int[]> Strokes;
        }

        private sealed class PendingSettle
        {
            public Transform Body;
            public Transform Ignore;
            public Vector3 LastPos;
            public float StableT;
            public float TotalT;
        }

        private static List<RestoreEntry> ParsePacked(string packed)
        {
            var result = new List<RestoreEntry>();
            if (string.IsNullOrEmpty(packed)) return result;
            try
            {
                // '|' separates entries (NOT ','): positions contain ',', stroke lists are ';'-separated.
                string[] entries = packed.Split('|');
                for (int e = 0; e < entries.Length; e++)
                {
                    string entry = entries[e];
                    // Empty pieces, such as from a trailing '|', are skipped.
                    if (string.IsNullOrEmpty(entry)) continue;
                    string posPart = entry;
                    string strokePart = "";
                    // Split at the first '#'. An entry without '#' is read as a position with no
                    // strokes.
                    int hash = entry.IndexOf('#');
                    if (hash >= 0)
                    {
                        posPart = entry.Substring(0, hash);
                        strokePart = entry.Substring(hash + 1);
                    }
                    string[] f = posPart.Split(',');
                    // An entry whose position fails to parse is dropped whole, along with its
                    // strokes.
                    if (f.Length != 3) continue;
                    float x, y, z;
                    if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                        !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                        !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z)) continue;
                    var re = new RestoreEntry { Pos = new Vector3(x, y, z), Strokes = new List<int[]>() };
                    if (strokePart.Length > 0)
                    {
                        string[] strokes = strokePart.Split(';');
                        for (int s = 0; s < strokes.Length; s++)
                        {
                            string[] r = strokes[s].Split(',');
                            // Bad stroke rows are dropped one at a time; the rest of the entry is
                            // kept.
                            if (r.Length != 6) continue;
                            var row = new int[6];
                            bool ok = true;
                            for (int k = 0; k < 6; k++)
                                ok &= int.TryParse(r[k], NumberStyles.Integer, CultureInfo.InvariantCulture, out row[k]);
                            if (ok) re.Strokes.Add(row);
                        }
                    }
                    result.Add(re);
                }
            }
            catch (Exception ex)
            {
                // An exception returns the entries parsed so far.
                PPLog.Error("ParsePacked: " + ex.Message);
            }
            return result;
        }
    }
}
