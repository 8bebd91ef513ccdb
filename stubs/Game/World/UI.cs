// Stand-in for the game's UI (Il2CppScheduleOne.UI, .UI.Phone, .UI.Phone.Map, .UI.Compass): holds what it shows, draws nothing.
using System;
using System.Runtime.CompilerServices;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Messaging;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using StubHost;
using UnityEngine;

namespace Il2CppScheduleOne.UI
{
    // The top-of-screen banner (BANNER / BANNER-OFF) is the HUD's.
    public class HUD : Singleton<HUD>
    {
        public RectTransform topScreenText_Background;
        public string TopScreenText { get; private set; }
        public bool TopScreenTextShown { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            var bg = new GameObject("TopScreenText_Background", typeof(RectTransform));
            bg.transform.SetParent(transform, false);
            topScreenText_Background = (RectTransform)bg.transform;
        }

        public void ShowTopScreenText(string text)
        {
            TopScreenText = text;
            TopScreenTextShown = true;
            HostEvents.Emit("BANNER", text);
        }

        public void HideTopScreenText()
        {
            if (!TopScreenTextShown) return;
            TopScreenTextShown = false;
            HostEvents.Emit("BANNER-OFF", TopScreenText);
        }
    }

    public class NotificationsManager : Singleton<NotificationsManager>
    {
        /// <summary>
        /// The icon, duration and playSound arguments are not used here, so only the title and
        /// subtitle text are reported.
        /// </summary>
        public void SendNotification(string title, string subtitle, Sprite icon, float duration = 5f, bool playSound = true)
        {
            HostEvents.Emit("TOAST", string.IsNullOrEmpty(subtitle) ? title : title + " — " + subtitle);
        }
    }

    public class PawnShopInterface : MonoBehaviour
    {
        public NPC PawnShopNPC;
    }

    public class GameplayMenu : Singleton<GameplayMenu>
    {
        public bool IsOpen { get; private set; }
        public void Close() { IsOpen = false; }
    }

    // Eyes open (1) to closed (0); AutoUpdate lets the game drive it.
    public class EyelidOverlay : Singleton<EyelidOverlay>
    {
        public bool AutoUpdate = true;
        public Canvas Canvas;
        public float CurrentOpen { get; private set; } = 1f;

        protected override void Awake()
        {
            base.Awake();
            Canvas = GetComponent<Canvas>() ?? gameObject.AddComponent<Canvas>();
        }

        public void SetOpen(float openness) { CurrentOpen = Mathf.Clamp01(openness); }
    }
}

namespace Il2CppScheduleOne.UI.Phone
{
    public class Phone : PlayerSingleton<Phone>
    {
        public bool IsOpen;
    }

    // The reply-button bar of one conversation: UpdateSendables rebuilds the shown buttons from its Sendables.
    public class MessageSenderInterface : Il2CppSystem.Object
    {
        public readonly MSGConversation conversation;
        public readonly System.Collections.Generic.List<string> ShownButtons = new System.Collections.Generic.List<string>();
        public MessageSenderInterface(MSGConversation conversation) { this.conversation = conversation; }

        public void UpdateSendables()
        {
            ShownButtons.Clear();
            foreach (var s in conversation.Sendables) if (s != null) ShownButtons.Add(s.Text);
        }
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    // Awake makes the PoIContainer that map markers are parented to.
    public class MapApp : PlayerSingleton<MapApp>
    {
        public RectTransform PoIContainer;

        protected override void Awake()
        {
            base.Awake();
            var c = new GameObject("PoIContainer", typeof(RectTransform));
            c.transform.SetParent(transform, false);
            PoIContainer = (RectTransform)c.transform;
        }
    }
}

namespace Il2CppScheduleOne.UI.Compass
{
    // Awake makes ElementContainer. UpdateElements is the per-frame work (host): it places each element by its
    // target's bearing from the local player and, as the game does, throws on an element whose target or rect is gone.
    public class CompassManager : Singleton<CompassManager>
    {
        public class Element : Il2CppSystem.Object
        {
            public Transform TargetTransform;
            public RectTransform Rect;
            public bool Visible = true;
        }

        public Il2CppSystem.Collections.Generic.List<Element> elements = new Il2CppSystem.Collections.Generic.List<Element>();
        public RectTransform ElementContainer;
        public float CompassWidth = 600f;

        protected override void Awake()
        {
            base.Awake();
            var c = new GameObject("ElementContainer", typeof(RectTransform));
            c.transform.SetParent(transform, false);
            ElementContainer = (RectTransform)c.transform;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Element AddElement(Transform transform, RectTransform rect, bool visible = true)
        {
            var e = new Element { TargetTransform = transform, Rect = rect, Visible = visible };
            if (rect != null && ElementContainer != null) rect.SetParent(ElementContainer, false);
            elements.Add(e);
            return e;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateElements()
        {
            Transform eye = Player.Local != null ? Player.Local.transform : null;
            for (int i = 0; i < elements.Count; i++)
            {
                Element e = elements[i];
                if (e.TargetTransform == null || e.Rect == null)
                    throw new NullReferenceException("Object reference not set to an instance of an object.");
                if (!e.Visible || eye == null) continue;
                Vector3 to = e.TargetTransform.position - eye.position;
                to.y = 0f;
                Vector3 fwd = eye.forward;
                fwd.y = 0f;
                float angle = Mathf.Atan2(fwd.z * to.x - fwd.x * to.z, fwd.x * to.x + fwd.z * to.z) * Mathf.Rad2Deg;
                e.Rect.anchoredPosition = new Vector2(angle / 180f * CompassWidth * 0.5f, 0f);
            }
        }
    }
}
