// Stand-in for the game's RoR2.ChatMessageBase: a chat message that builds its own text.
using UnityEngine.Networking;

namespace RoR2
{
    public abstract class ChatMessageBase : MessageBase
    {
        public abstract string ConstructChatString();
    }
}
