// Stand-in for the game's ScheduleOne.Messaging and ScheduleOne.UI.Phone.Messages namespaces (Assembly-CSharp).
using System;
using System.Collections.Generic;
using ScheduleOne.DevUtilities;
using ScheduleOne.Messaging;
using ScheduleOne.NPCs;
using ScheduleOne.UI;
using ScheduleOne.UI.Phone;
using ScheduleOne.UI.Phone.Messages;
using UnityEngine;
using UnityEngine.UI;

namespace ScheduleOne.Messaging
{
    public enum EConversationCategory { Customer, Dealer, Supplier }

    public partial class Message
    {
        public enum ESenderType { Player, Other }

        public string text;
        public ESenderType sender;

        /// <summary>
        /// _endOfChain and _messageId are ignored in this stub, while the game's Message keeps both
        /// the end-of-chain flag and the message id.
        /// </summary>
        public Message(string _text, ESenderType _type, bool _endOfChain = false, int _messageId = -1)
        {
            text = _text;
            sender = _type;
        }
    }

    // A reply the player can send at any time (a button under the conversation).
    public partial class SendableMessage
    {
        public string Text;
        public Action onSent;
        public MSGConversation conversation;

        public void Send()
        {
            if (conversation != null) conversation.SendMessage(new Message(Text, Message.ESenderType.Player), false, true);
            onSent?.Invoke();
        }
    }

    // A reply offered once, in answer to a message (cleared when chosen).
    public partial class Response
    {
        public string text;
        public Action callback;

        public Response(string _text, Action _callback)
        {
            text = _text;
            callback = _callback;
        }
    }

    public partial class MSGConversation
    {
        public string contactName;
        public NPC sender;
        public List<Message> messageHistory = new List<Message>();
        public List<SendableMessage> Sendables = new List<SendableMessage>();
        public List<Response> currentResponses = new List<Response>();
        public List<EConversationCategory> Categories = new List<EConversationCategory>();
        public List<RectTransform> responseRects = new List<RectTransform>();

        public RectTransform entry;
        public RectTransform container;
        public RectTransform bubbleContainer;
        public RectTransform responseContainer;
        public MessageSenderInterface senderInterface;
        public Text entryPreviewText;

        public bool EntryVisible { get; protected set; } = true;
        public bool read = true;
        public bool isOpen;

        public MSGConversation(NPC _npc, string _contactName)
        {
            sender = _npc;
            contactName = _contactName;
            MessagesApp.Conversations.Add(this);
        }

        public void EnsureUIExists()
        {
            if (entry != null) return;
            CreateUI();
        }

        protected void CreateUI()
        {
            entry = UIObjects.NewRect("MessagingEntry", null);
            RectTransform iconMask = UIObjects.NewRect("IconMask", entry);
            UIObjects.NewRect("Icon", iconMask).gameObject.AddComponent<Image>();
            RectTransform badge = UIObjects.NewRect("Category", entry);
            badge.gameObject.AddComponent<Image>();
            UIObjects.NewRect("Label", badge).gameObject.AddComponent<Text>().text = CategoryLetter();
            UIObjects.NewRect("Name", entry).gameObject.AddComponent<Text>().text = contactName;
            entryPreviewText = UIObjects.NewRect("Preview", entry).gameObject.AddComponent<Text>();

            container = UIObjects.NewRect("MessageApp_Template_(Clone)", null);
            RectTransform containerMask = UIObjects.NewRect("IconMask", container);
            UIObjects.NewRect("Icon", containerMask).gameObject.AddComponent<Image>();
            bubbleContainer = UIObjects.NewRect("Bubbles", container);
            responseContainer = UIObjects.NewRect("Responses", container);
            senderInterface = UIObjects.NewRect("SenderInterface", container).gameObject.AddComponent<MessageSenderInterface>();
            senderInterface.conversation = this;

            MessagesApp app = PlayerSingleton<MessagesApp>.Instance ?? UnityEngine.Object.FindObjectOfType<MessagesApp>();
            if (app != null) app.CreateConversationUI(this, entry, container);
            foreach (var message in messageHistory) RenderMessage(message);
            senderInterface.UpdateSendables();
            RefreshPreviewText();
        }

        private string CategoryLetter()
        {
            if (Categories.Contains(EConversationCategory.Supplier)) return "S";
            if (Categories.Contains(EConversationCategory.Dealer)) return "D";
            if (Categories.Contains(EConversationCategory.Customer)) return "C";
            return string.Empty;
        }

        public void SetCategories(List<EConversationCategory> categories)
        {
            Categories = categories ?? new List<EConversationCategory>();
            Text label = entry != null ? entry.Find("Category/Label")?.GetComponent<Text>() : null;
            if (label != null) label.text = CategoryLetter();
        }

        public void SetIsKnown(bool known) { }

        public void SetEntryVisibility(bool visible)
        {
            EntryVisible = visible;
            if (entry != null) entry.gameObject.SetActive(visible);
        }

        public void MoveToTop()
        {
            MessagesApp.Conversations.Remove(this);
            MessagesApp.Conversations.Insert(0, this);
            if (entry != null) entry.SetAsFirstSibling();
        }

        public void RefreshPreviewText()
        {
            if (entryPreviewText != null) entryPreviewText.text = messageHistory.Count > 0 ? messageHistory[messageHistory.Count - 1].text : string.Empty;
        }

        /// <summary>
        /// The network argument is ignored here, so the message only reaches this local history and
        /// UI, while the game's conversation also replicates it to other players when network is
        /// true.
        /// </summary>
        public void SendMessage(Message message, bool notify = true, bool network = true)
        {
            if (message == null) return;
            EnsureUIExists();
            messageHistory.Add(message);
            if (message.sender == Message.ESenderType.Other && !isOpen) read = false;
            RenderMessage(message);
            RefreshPreviewText();
            onAnyMessageSent?.Invoke(this, message);
            if (notify && message.sender == Message.ESenderType.Other)
            {
                var notifications = Singleton<ScheduleOne.UI.NotificationsManager>.Instance;
                if (notifications != null) notifications.SendNotification(contactName, message.text, sender != null ? sender.MugshotSprite : null, 5f, true);
            }
        }

        public void RenderMessage(Message message)
        {
            if (bubbleContainer == null) return;
            UIObjects.NewRect("Bubble_" + message.sender, bubbleContainer).gameObject.AddComponent<Text>().text = message.text;
        }

        public SendableMessage CreateSendableMessage(string text)
        {
            var sendable = new SendableMessage { Text = text, conversation = this };
            Sendables.Add(sendable);
            if (senderInterface != null) senderInterface.UpdateSendables();
            onAnyButtonOffered?.Invoke(this, text);
            return sendable;
        }

        public void SendableChosen(SendableMessage sendable)
        {
            if (sendable == null || !Sendables.Contains(sendable)) return;
            sendable.Send();
        }

        /// <summary>
        /// Both showResponseDelay and network are ignored, so responses appear at once and stay
        /// local, while the game's conversation waits the given delay before showing them.
        /// </summary>
        public void ShowResponses(List<Response> responses, float showResponseDelay = 0f, bool network = true)
        {
            ClearResponses(false);
            currentResponses = responses ?? new List<Response>();
            foreach (var response in currentResponses) onAnyButtonOffered?.Invoke(this, response.text);
            if (responseContainer != null)
            {
                foreach (var response in currentResponses)
                {
                    RectTransform rect = UIObjects.NewRect("Response", responseContainer);
                    rect.gameObject.AddComponent<Text>().text = response.text;
                    responseRects.Add(rect);
                }
            }
            SetResponseContainerVisible(currentResponses.Count > 0);
        }

        public void ResponseChosen(Response response, bool network = true)
        {
            if (response == null || !currentResponses.Contains(response)) return;
            ClearResponses(network);
            response.callback?.Invoke();
        }

        public void ClearResponses(bool network = false)
        {
            foreach (var rect in responseRects) if (rect != null) UnityEngine.Object.Destroy(rect.gameObject);
            responseRects.Clear();
            currentResponses = new List<Response>();
            SetResponseContainerVisible(false);
        }

        public void SetResponseContainerVisible(bool visible)
        {
            if (responseContainer != null) responseContainer.gameObject.SetActive(visible);
        }

        public void SetOpen(bool open)
        {
            isOpen = open;
            if (open) read = true;
            if (container != null) container.gameObject.SetActive(open);
        }
    }
}

namespace ScheduleOne.UI.Phone.Messages
{
    public partial class MessageBubble : MonoBehaviour
    {
        public string text;
    }

    // Shows a conversation's sendable messages as buttons.
    public partial class MessageSenderInterface : MonoBehaviour
    {
        public MSGConversation conversation;
        public List<MessageBubble> sendableBubbles = new List<MessageBubble>();
        public Dictionary<MessageBubble, SendableMessage> sendableMap = new Dictionary<MessageBubble, SendableMessage>();
        public List<MessageBubble> bubbleUISelectables = new List<MessageBubble>();

        public void UpdateSendables()
        {
            foreach (var bubble in sendableBubbles) if (bubble != null) Destroy(bubble.gameObject);
            sendableBubbles.Clear();
            sendableMap.Clear();
            bubbleUISelectables.Clear();
            if (conversation == null) return;
            foreach (var sendable in conversation.Sendables)
            {
                MessageBubble bubble = UIObjects.NewRect("Sendable", transform).gameObject.AddComponent<MessageBubble>();
                bubble.text = sendable.Text;
                sendableBubbles.Add(bubble);
                sendableMap[bubble] = sendable;
                bubbleUISelectables.Add(bubble);
            }
        }
    }

    public partial class MessagesApp : App<MessagesApp>
    {
        public partial class CategoryInfo
        {
            public EConversationCategory Category;
            public Color Color;
        }

        public static List<MSGConversation> Conversations = new List<MSGConversation>();

        public List<CategoryInfo> categoryInfos = new List<CategoryInfo>
        {
            new CategoryInfo { Category = EConversationCategory.Customer, Color = new Color(0.3f, 0.6f, 1f) },
            new CategoryInfo { Category = EConversationCategory.Dealer, Color = new Color(0.4f, 0.8f, 0.4f) },
            new CategoryInfo { Category = EConversationCategory.Supplier, Color = new Color(0.9f, 0.4f, 0.3f) }
        };

        public RectTransform conversationEntryContainer;
        public RectTransform conversationContainer;
        public RectTransform iconContainerRect;
        public Image iconImage;
        public MSGConversation currentConversation;

        public override void Awake()
        {
            base.Awake();
            Conversations.Clear();
            if (conversationEntryContainer == null) conversationEntryContainer = UIObjects.NewRect("EntryContainer", transform);
            if (conversationContainer == null) conversationContainer = UIObjects.NewRect("ConversationContainer", transform);
            if (iconContainerRect == null) iconContainerRect = UIObjects.NewRect("IconContainer", transform);
            if (iconImage == null)
            {
                RectTransform mask = UIObjects.NewRect("IconMask", iconContainerRect);
                iconImage = UIObjects.NewRect("Icon", mask).gameObject.AddComponent<Image>();
            }
        }

        public CategoryInfo GetCategoryInfo(EConversationCategory category)
        {
            foreach (var info in categoryInfos) if (info.Category == category) return info;
            return null;
        }

        public void CreateConversationUI(MSGConversation c, RectTransform entry, RectTransform container)
        {
            if (entry != null) entry.SetParent(conversationEntryContainer, false);
            if (container != null)
            {
                container.SetParent(conversationContainer, false);
                container.gameObject.SetActive(false);
            }
            Sprite mugshot = c != null && c.sender != null ? c.sender.MugshotSprite : null;
            if (entry != null) SetIcon(entry, mugshot);
            if (container != null) SetIcon(container, mugshot);
        }

        private static void SetIcon(RectTransform rect, Sprite sprite)
        {
            Transform icon = rect.Find("IconMask/Icon");
            Image image = icon != null ? icon.GetComponent<Image>() : null;
            if (image != null) image.sprite = sprite;
        }

        public void SetCurrentConversation(MSGConversation conversation)
        {
            if (currentConversation != null && currentConversation != conversation) currentConversation.SetOpen(false);
            currentConversation = conversation;
            if (conversation == null) return;
            conversation.EnsureUIExists();
            conversation.SetOpen(true);
            if (iconImage != null && conversation.sender != null) iconImage.sprite = conversation.sender.MugshotSprite;
        }
    }
}
