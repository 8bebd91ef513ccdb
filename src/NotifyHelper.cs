using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using UnityEngine;

namespace PSYCHOPATH
{
    /// <summary>
    /// Top-of-screen popup notifications: the game's own centered-top popup banner (<c>HUD.ShowTopScreenText</c>)
    /// for big events — each call replaces the previous one — and the built-in small notification
    /// manager (<c>NotificationsManager.SendNotification</c>) as a toast.
    /// The banner background is moved down by <see cref="BannerDrop"/>.
    /// </summary>
    internal static class NotifyHelper
    {
        /// <summary>
        /// There is a single banner timer. A new Banner call restarts it for the new text.
        /// </summary>
        private static bool _bannerShown;
        private static float _bannerTimer;
        private static bool _bannerBaseCached;
        private static float _bannerBaseY;
        private const float BannerDrop = 130f;

        /// <summary>Shows a big top-of-screen popup banner for <paramref name="seconds"/>.</summary>
        public static void Banner(string text, float seconds = 3f)
        {
            try
            {
                var hud = Singleton<HUD>.Instance;
                if (hud == null) return;
                hud.ShowTopScreenText(text);

                try
                {
                    var bg = hud.topScreenText_Background;
                    if (bg != null)
                    {
                        // The base Y is cached from the first banner, and each call sets an
                        // absolute offset from it. With a base of 0 every banner sits at -130,
                        // instead of dropping another 130 each time.
                        if (!_bannerBaseCached) { _bannerBaseY = bg.anchoredPosition.y; _bannerBaseCached = true; }
                        var ap = bg.anchoredPosition;
                        bg.anchoredPosition = new Vector2(ap.x, _bannerBaseY - BannerDrop);
                    }
                }
                catch { }

                _bannerShown = true;
                // A duration of 0 or less hides the banner on the next Tick.
                _bannerTimer = seconds;
            }
            catch (Exception ex) { PPLog.Error("Banner: " + ex.Message); }
        }

        /// <summary>Shows the game's small notification as a toast (title + subtitle).</summary>
        public static void Toast(string title, string subtitle)
        {
            try
            {
                var nm = Singleton<NotificationsManager>.Instance;
                // The toast shows for 5 s with no icon.
                if (nm != null) nm.SendNotification(title, subtitle, null, 5.0f, true);
            }
            catch (Exception ex) { PPLog.Error("Toast: " + ex.Message); }
        }

        /// <summary>Auto-hides the top-screen banner once its time has run out.</summary>
        public static void Tick(float dt)
        {
            if (!_bannerShown) return;
            _bannerTimer -= dt;
            if (_bannerTimer <= 0f)
            {
                _bannerShown = false;
                try
                {
                    var hud = Singleton<HUD>.Instance;
                    if (hud != null) hud.HideTopScreenText();
                }
                catch { }
            }
        }
    }
}
