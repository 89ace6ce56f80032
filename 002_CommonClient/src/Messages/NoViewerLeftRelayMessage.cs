/*
 * Header-only message: GetRawMessage emits only the 6-byte common header with type NoViewerLeft
 * and length 6, and GetMessage returns a new instance without reading any bytes, as there is no
 * payload.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class NoViewerLeftRelayMessage : GenericMessage
    {
        public NoViewerLeftRelayMessage()
        {
        }

        public override MessageType Type => MessageType.NoViewerLeft;

        public override byte[] GetRawMessage()
        {
            var length = 6;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.NoViewerLeft;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new NoViewerLeftRelayMessage();
        }
    }
}
