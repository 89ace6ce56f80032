/*
 * Asks for a screen frame by its id. The message is 14 bytes: the 6-byte header, then the Int64
 * FrameId at offsets 6–13. Both the id and the length field are written and read in the machine's
 * byte order through BitConverter.
 */
using System;

namespace Common.Client.Messages
{
    public class ScreenFrameRequestMessage : GenericMessage
    {
        public long FrameId { get; set; }

        public ScreenFrameRequestMessage(long frameId)
        {
            FrameId = frameId;
        }

        public override MessageType Type => MessageType.ScreenFrameRequest;

        public override byte[] GetRawMessage()
        {
            var length = 4 + 2 + 8;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.ScreenFrameRequest;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(FrameId), 0, rawMessage, 2 + 4, 8);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The id is read from offset 6 without checking the message length.
            var frameId = BitConverter.ToInt64(message, 2 + 4);
            return new ScreenFrameRequestMessage(frameId);
        }
    }
}
