// Stand-in for the game's ScheduleOne.Messaging conversations (Assembly-CSharp): what the phone shows as it arrives.
using System;

namespace ScheduleOne.Messaging
{
    public partial class MSGConversation
    {
        public static Action<MSGConversation, Message> onAnyMessageSent;
        public static Action<MSGConversation, string> onAnyButtonOffered;
    }
}
