/*
 * Tells the other side to drop a pending clipboard request. The frame is 22 bytes: the 6-byte
 * header and the request GUID at offset 6, encoded by GetRawMessage and decoded by the static
 * GetMessage.
 */
using System;

namespace Common.Client.Messages
{
    public class CancelClipboardRequestMessage : GenericMessage
    {
        public Guid RequestId { get; private set; } = Guid.Empty;

        public CancelClipboardRequestMessage(Guid clipboardRequestId)
        {
            this.RequestId = clipboardRequestId;
        }

        public override MessageType Type => MessageType.CancelClipboardRequest;

        public override byte[] GetRawMessage()
        {
            // The 6-byte header plus one 16-byte GUID.
            var messageLength = 22;
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.CancelClipboardRequest;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            Buffer.BlockCopy(this.RequestId.ToByteArray(), 0, result, 6, 16);

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var messageData = new byte[16];

            // Reads only the GUID at bytes 6–21 and does not check the header bytes.
            Buffer.BlockCopy(message, 6, messageData, 0, 16);

            return new CancelClipboardRequestMessage(new Guid(messageData));            
        }
    }
}
