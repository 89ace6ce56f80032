/*
 * Announces whether chat translation is on, using a 7-byte frame whose byte 6 is 1 for enabled and
 * 0 for disabled.
 */
using System;

namespace Common.Client.Messages
{
    public class ChatTranslationStatusChangedMessage : GenericMessage
    {
        public bool IsTranslationEnabled { get; private set; }

        public ChatTranslationStatusChangedMessage(bool isTranslationEnabled)
        {
            IsTranslationEnabled = isTranslationEnabled;
        }

        public override MessageType Type => MessageType.ChatTranslationStatusChanged;

        public override byte[] GetRawMessage()
        {
            var messageLength = 7;
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.ChatTranslationStatusChanged;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            result[6] = IsTranslationEnabled ? (byte)1 : (byte)0;

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Only the value 1 reads as enabled, and any other byte, not just 0, means disabled.
            return new ChatTranslationStatusChangedMessage(message[6] == 1);
        }
    }
}
