using System.Collections.Concurrent;
using Common.Client.Messages;

namespace Common.Client.Models
{
    /// <summary>
    /// Stores a single line of chat
    /// </summary>
    public class ChatLine
    {
        /// <summary>
        /// The underlying chat message
        /// </summary>
        public ChatMessage ChatMessage { get; set; }
        /// <summary>
        /// True if we should bold it, if it is the first message from a conversation
        /// </summary>
        public bool IsBold { get; set; }
        /// <summary>
        /// A dictionary of language ENGLISH name -> translated text - this will usually only be one item in the list
        /// </summary>
        public ConcurrentDictionary<string, string> TranslatedText { get; set; } = new ConcurrentDictionary<string, string>();
    }
}
