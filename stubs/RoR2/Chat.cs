// Stand-in for the game's RoR2.Chat: messages go nowhere.
namespace RoR2
{
    public static class Chat
    {
        public class SimpleChatMessage : ChatMessageBase
        {
            public string baseToken;
            public string[] paramTokens;

            public override string ConstructChatString()
            {
                return paramTokens == null ? Language.GetString(baseToken) : string.Format(Language.GetString(baseToken), paramTokens);
            }
        }

        /// <summary>
        /// Does nothing in this stub, whereas the game sends the message to every player's chat.
        /// </summary>
        public static void SendBroadcastChat(ChatMessageBase message)
        {
        }
    }
}
