using Common.Client.Messages;

namespace Common.Client.Interfaces
{
    /// <summary>
    /// Implemented by the host: shows a chat line.
    /// </summary>
    public interface IDisplayChatMessage
    {
        void DisplayChatMessage(ChatMessage chatMessage, bool isBold = true);
    }
}
