// Stand-in for the game's phone messaging (Il2CppScheduleOne.Messaging): a conversation's messages and reply buttons.
using Il2CppScheduleOne.UI.Phone;
using StubHost;

namespace Il2CppScheduleOne.Messaging
{
    public class Message : Il2CppSystem.Object
    {
        public enum ESenderType { Player, Other }

        public string text;
        public ESenderType sender;
        public bool endOfGroup;
        public int messageId;

        public Message(string text, ESenderType sender, bool endOfGroup = false, int messageId = -1)
        {
            this.text = text; this.sender = sender; this.endOfGroup = endOfGroup; this.messageId = messageId;
        }
    }

    // A reply button. Host: conversation.SelectSendable(button) is the player's tap.
    public class SendableMessage : Il2CppSystem.Object
    {
        public string Text;
        public bool disableDefaultSendBehaviour;
        public Il2CppSystem.Action onSelected;
        public MSGConversation conversation;
    }

    // One contact's thread: SendMessage reports SMS. Host: ReportChanges() once a frame (after OnLateUpdate, and after a tap)
    // emits BUTTONS for each thread whose reply buttons changed since the last report.
    public class MSGConversation : Il2CppSystem.Object
    {
        public static readonly System.Collections.Generic.List<MSGConversation> All = new System.Collections.Generic.List<MSGConversation>();

        public string contactName;
        public Il2CppSystem.Collections.Generic.List<Message> messageHistory = new Il2CppSystem.Collections.Generic.List<Message>();
        public Il2CppSystem.Collections.Generic.List<SendableMessage> Sendables = new Il2CppSystem.Collections.Generic.List<SendableMessage>();
        public MessageSenderInterface senderInterface;
        public bool EntryVisible;
        public bool IsKnown;
        private string _reportedButtons = "";

        public MSGConversation(string contactName)
        {
            this.contactName = contactName;
            senderInterface = new MessageSenderInterface(this);
            All.Add(this);
        }

        public void EnsureUIExists()
        {
            if (senderInterface == null) senderInterface = new MessageSenderInterface(this);
        }

        public void SetEntryVisibility(bool visible) { EntryVisible = visible; }
        public void SetIsKnown(bool known) { IsKnown = known; }

        /// <summary>
        /// The notify and network arguments are not used here, so a message is only added to the
        /// history and reported.
        /// </summary>
        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            if (message == null) return;
            messageHistory.Add(message);
            HostEvents.Emit("SMS", (message.sender == Message.ESenderType.Player ? "you -> " + contactName : contactName) + ": " + message.text);
        }

        public SendableMessage CreateSendableMessage(string text)
        {
            var sm = new SendableMessage { Text = text, conversation = this };
            Sendables.Add(sm);
            return sm;
        }

        // The player taps a reply button: its text is sent unless disableDefaultSendBehaviour, then onSelected runs.
        public void SelectSendable(SendableMessage sendable)
        {
            if (sendable == null) return;
            if (!sendable.disableDefaultSendBehaviour) SendMessage(new Message(sendable.Text, Message.ESenderType.Player, true));
            sendable.onSelected?.Invoke();
        }

        public string ButtonsText()
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var s in Sendables) if (s != null) parts.Add("[" + s.Text + "]");
            return string.Join(" ", parts);
        }

        public static void ReportChanges()
        {
            foreach (var c in All.ToArray())
            {
                string now = c.ButtonsText();
                if (now == c._reportedButtons) continue;
                c._reportedButtons = now;
                HostEvents.Emit("BUTTONS", c.contactName + ": " + (now.Length == 0 ? "(none)" : now));
            }
        }
    }
}
