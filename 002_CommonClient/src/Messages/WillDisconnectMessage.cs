/*
 * Notice that a peer is about to disconnect. The message is 7 bytes with only the header filled
 * in. GetMessage ignores the content and returns a new instance.
 */
using System;

namespace Common.Client.Messages
{
    public class WillDisconnectMessage : GenericMessage
    {
        public WillDisconnectMessage() { }

        public override MessageType Type => MessageType.P2PWillDisconnect;

        public override byte[] GetRawMessage()
        {
            var length = 4 + 2 + 1;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.P2PWillDisconnect;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new WillDisconnectMessage();
        }
    }
}
