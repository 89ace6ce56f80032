/*
 * Exercises ChatLog as a store of chat lines keyed by message id. A translation is accepted only
 * after its message is in the log, and only once. The bold flag given when a line is first added
 * stays with it. Reset clears the lines and starts a new conversation id.
 */
using System.Collections.Generic;
using Common.Client.Messages;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests.Jobs
{
    public class ChatLogTests
    {
        [Fact]
        public void TranslationsAttachToTheirLine()
        {
            var errors = new List<string>();
            // Errors go to the callback instead of being thrown, so the list counts them;
            // Assert.Single shows the orphan translation produced exactly one.
            var chatLog = new ChatLog(errors.Add);
            var message = new ChatMessage("Alice", "Hello");
            var translation = new TranslatedChatMessage(message.Id, "French", "Bonjour");

            Assert.False(chatLog.AddTranslation(translation));
            Assert.Single(errors);

            Assert.True(chatLog.AddChatMessage(message, true));
            // Adding the same message id again returns false, and the flag from the first add is
            // kept, as the IsBold check below shows.
            Assert.False(chatLog.AddChatMessage(message, false));
            Assert.True(chatLog.AddChatMessage(new ChatMessage("Bob", "Hi"), false));
            Assert.True(chatLog.AddTranslation(translation));
            // A second copy of the same translation is refused.
            Assert.False(chatLog.AddTranslation(translation));

            var line = chatLog.ChatLines[message.Id];
            Assert.True(line.IsBold);
            Assert.Equal("Bonjour", line.TranslatedText["French"]);

            var conversationId = chatLog.ConversationId;
            chatLog.Reset();
            Assert.Empty(chatLog.ChatLines);
            Assert.NotEqual(conversationId, chatLog.ConversationId);
        }
    }
}
