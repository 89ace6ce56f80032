using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Common.Client.Messages;

namespace Common.Client.Models
{
    /// <summary>
    /// Stores an entire chat log
    /// </summary>
    public class ChatLog
    {
        private Action<string> errorLogger;

        /// <summary>
        /// All of the chat lines in the conversation
        /// </summary>
        public ConcurrentDictionary<Guid, ChatLine> ChatLines = new ConcurrentDictionary<Guid, ChatLine>();
        /// <summary>
        /// Allows us to match chat messsages and group the lines into conversation when there is disconnection
        /// </summary>
        public Guid ConversationId = Guid.NewGuid();

        public ChatLog(Action<string> errorLogger)
        {
            this.errorLogger = errorLogger;
        }

        /// <summary>
        /// Adds a line to the chat conversation
        /// </summary>
        /// <param name="chatMessage"></param>
        /// <param name="isBold"></param>
        public bool AddChatMessage(ChatMessage chatMessage, bool isBold)
        {
            // Keyed by message id. A second message with the same id returns false and keeps the
            // first line and its bold flag.
            return ChatLines.TryAdd(chatMessage.Id, new ChatLine()
            {
                ChatMessage = chatMessage,
                IsBold = isBold
            });
        }

        /// <summary>
        /// Adds a translation to the chat conversation for a specific message
        /// </summary>
        /// <param name="translatedChatMessage"></param>
        public bool AddTranslation(TranslatedChatMessage translatedChatMessage)
        {
            // There is a problem here that it may be possible the translation arrives before the original message 
            if (!ChatLines.TryGetValue(translatedChatMessage.Id, out var chatLine))
            {
                // With a null logger, the failure is reported only through the false return value.
                errorLogger?.Invoke($"Cannot add translated text [value: {translatedChatMessage.Text}] to line [id: {translatedChatMessage.Id}]");
                return false;
            }

            // One translation per English language name. A later one for the same language returns
            // false and the first text stays.
            return chatLine.TranslatedText.TryAdd(translatedChatMessage.EnglishLanguageName, translatedChatMessage.Text);
        }

        /// <summary>
        /// Resets the chat log
        /// </summary>
        public void Reset()
        {
            ChatLines.Clear();
            // A new id after clearing, so lines arriving afterwards are not grouped with the
            // previous conversation.
            ConversationId = Guid.NewGuid();
        }
    }
}
