#pragma warning disable CS8618
using System;

using MelonLoader;

using S1API.Quests;

using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.UI.Compass;

using UnityEngine;
using UnityEngine.UI;

namespace PSYCHOPATH
{
    /// <summary>
    /// Quest map poi (and compass) control for quests created via S1API.
    /// These are genuine quest entries (they show in the Quests app) whose details
    /// are injected from our own prefabs, hence the need to move / show / hide and
    /// re-skin the poi afterwards ourselves.
    /// </summary>
    internal static class QuestPoi
    {
        // --- live position -------------------------------------------------
        // Two things are updated to move a live poi:
        //   * entry.POIPosition setter  -> the data the map reads.
        //   * entry.PoI.UpdatePosition() -> repositions the live marker gameObject.
        public static void MovePoi(QuestEntry entry, Vector3 pos)
        {
            if (entry == null) return;
            try
            {
                // POIPosition is written before the wrapped entry is resolved, so the data the map
                // reads still moves even when the inner entry cannot be reached.
                entry.POIPosition = pos;
                var inner = ResolveInner(entry);
                if (inner == null) return;
                // Each inner step has its own try, so a failure in one still lets the next run;
                // only the outer catch logs.
                try { if (!inner.AutoUpdatePoILocation) inner.AutoUpdatePoILocation = true; } catch { }
                try
                {
                    var p = inner.PoI;
                    if (p != null)
                    {
                        p.transform.position = pos;
                        p.UpdatePosition();
                    }
                }
                catch { }
            }
            catch (Exception e) { PPLog.Debug("QuestPoi.MovePoi: " + e.Message); }
        }

        // --- visibility ----------------------------------------------------
        // Toggles the poi's gameObject; the compass element is a plain row we keep
        // in sync too.
        public static void SetVisible(QuestEntry entry, bool visible)
        {
            if (entry == null) return;
            try
            {
                var inner = ResolveInner(entry);
                if (inner == null) return;
                try
                {
                    var p = inner.PoI;
                    // SetActive runs only when the state differs, so calling this every frame with
                    // the same value does nothing.
                    if (p != null && p.gameObject != null && p.gameObject.activeSelf != visible)
                        p.gameObject.SetActive(visible);
                }
                catch { }
                try
                {
                    // The compass row is toggled in its own try, so a missing or failing compass
                    // element never stops the map poi toggle above.
                    CompassManager.Element el = inner.compassElement;
                    if (el != null)
                    {
                        var rt = el.Rect;
                        if (rt != null && rt.gameObject != null && rt.gameObject.activeSelf != visible)
                            rt.gameObject.SetActive(visible);
                    }
                }
                catch { }
            }
            catch (Exception e) { PPLog.Debug("QuestPoi.SetVisible: " + e.Message); }
        }

        // Give the poi's icon and the compass element the given sprite. Async
        // because both are built after the quest starts: we poll until they exist,
        // then copy the sprite onto their images. This is purely cosmetic.
        public static void ApplyAsync(QuestEntry entry, Sprite icon)
        {
            if (entry == null || icon == null) return;
            // Two separate coroutines: the compass loop keeps polling after the map icon is done,
            // and if one fails to start the other still runs.
            try { MelonCoroutines.Start(WaitAndApply(entry, icon)); } catch { }
            try { MelonCoroutines.Start(WaitAndApplyCompass(entry, icon)); } catch { }
        }

        private static System.Collections.IEnumerator WaitAndApply(QuestEntry entry, Sprite icon)
        {
            // The timeout counts scaled frame time, so at 60 fps the 6 s limit is about 360 polls.
            float t = 0f;
            while (t < 6f)
            {
                if (TryApply(entry, icon)) yield break;
                t += Time.deltaTime;
                yield return null;
            }
            // After 6 s without a PoIIcon, one last attempt goes through the IconContainer. Its
            // result is ignored and nothing retries it.
            TryApplyViaPoiContainer(entry, icon);
        }

        private static System.Collections.IEnumerator WaitAndApplyCompass(QuestEntry entry, Sprite icon)
        {
            // The compass element is built asynchronously after accept, likely later than the
            // poi, so this loops longer than the map loop.
            float t = 0f;
            // After 12 s the loop just ends with no fallback, and the compass keeps whatever
            // sprite it had.
            while (t < 12f)
            {
                if (TryApplyCompass(entry, icon)) yield break;
                t += Time.deltaTime;
                yield return null;
            }
        }

        private static bool TryApply(QuestEntry entry, Sprite icon)
        {
            try
            {
                var inner = ResolveInner(entry);
                RectTransform iconRt = inner != null ? inner.PoIIcon : null;
                // Returning false means the icon is not built yet, so the caller polls again next
                // frame. Any exception also returns false.
                if (iconRt == null) return false;
                var image = iconRt.GetComponent<Image>();
                if (image != null) image.sprite = icon;
                // includeInactive is true, so hidden child images get the sprite too. The list
                // also contains the root Image when it has one.
                var children = iconRt.GetComponentsInChildren<Image>(true);
                if (children != null)
                    for (int i = 0; i < children.Length; i++)
                        if (children[i] != null) children[i].sprite = icon;
                // This returns true as soon as PoIIcon exists, even with no Image on it, and that
                // ends the polling.
                return true;
            }
            catch { return false; }
        }

        /// <summary>Poi icon not reachable: fall back to the images under the
        /// poi's IconContainer.</summary>
        private static bool TryApplyViaPoiContainer(QuestEntry entry, Sprite icon)
        {
            try
            {
                var inner = ResolveInner(entry);
                var poi = inner != null ? inner.PoI : null;
                RectTransform cont = poi != null ? poi.IconContainer : null;
                if (cont == null) return false;
                var imgs = cont.GetComponentsInChildren<Image>(true);
                // Unlike TryApply, an empty container counts as failure here.
                if (imgs == null || imgs.Length == 0) return false;
                for (int i = 0; i < imgs.Length; i++)
                    if (imgs[i] != null) imgs[i].sprite = icon;
                return true;
            }
            catch { return false; }
        }

        private static bool TryApplyCompass(QuestEntry entry, Sprite icon)
        {
            try
            {
                var inner = ResolveInner(entry);
                CompassManager.Element el = inner != null ? inner.compassElement : null;
                var rt = el != null ? el.Rect : null;
                if (rt == null) return false;
                var imgs = rt.GetComponentsInChildren<Image>(true);
                // No images yet means the compass row is not populated, so polling continues.
                if (imgs == null || imgs.Length == 0) return false;
                for (int i = 0; i < imgs.Length; i++)
                    if (imgs[i] != null) imgs[i].sprite = icon;
                return true;
            }
            catch { return false; }
        }

        // --- internals -----------------------------------------------------
        /// <summary>S1API.Quests.QuestEntry wraps the real S1QuestEntry. Probe the
        /// known field name and fall back to scanning fields by type.</summary>
        private static Il2CppScheduleOne.Quests.QuestEntry ResolveInner(QuestEntry entry)
        {
            try
            {
                var t = entry.GetType();
                // The named field is tried first. If it is missing or null, the first non-null
                // instance field whose declared type is exactly the inner QuestEntry is used.
                var known = t.GetField("S1QuestEntry", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (known != null)
                {
                    var v = known.GetValue(entry) as Il2CppScheduleOne.Quests.QuestEntry;
                    if (v != null) return v;
                }
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                {
                    if (f.FieldType != typeof(Il2CppScheduleOne.Quests.QuestEntry)) continue;
                    var v = f.GetValue(entry) as Il2CppScheduleOne.Quests.QuestEntry;
                    if (v != null) return v;
                }
            }
            catch { }
            // Every caller treats null as "do nothing", so an unresolvable entry fails silently.
            return null;
        }
    }
}
