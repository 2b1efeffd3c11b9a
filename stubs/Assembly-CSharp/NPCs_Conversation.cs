// Stand-in for the game's ScheduleOne.NPCs NPC (Assembly-CSharp): each NPC's phone conversation.
using ScheduleOne.Messaging;

namespace ScheduleOne.NPCs
{
    public partial class NPC
    {
        public virtual void Start()
        {
            if (MSGConversation == null) CreateMessageConversation();
        }

        public void CreateMessageConversation()
        {
            MSGConversation = new MSGConversation(this, FullName);
            if (ScheduleOne.Persistence.ConversationSaves.Loaded.Remove(ID, out var history)) MSGConversation.messageHistory.AddRange(history);
        }
    }
}
