/*
 * Carries a clipboard request between peers as a fixed 54-byte frame. The frame is the shared
 * 6-byte header (byte 0 zero, byte 1 the message type, bytes 2–5 the total length from
 * BitConverter) followed by three 16-byte GUIDs. GetRawMessage writes RequestId, SenderId and
 * ContentId in that order, and the static GetMessage reads them back from the same offsets, so the
 * two methods must change together.
 */
using System;

namespace Common.Client.Messages
{
    public class AskForClipboardMessage : GenericMessage
    {
        public Guid RequestId { get; private set; }
        public Guid SenderId { get; set; } = Guid.Empty;
		/// <summary>
		/// GetRawMessage does not write ClipboardOwnerId, so it is always Guid.Empty on a message
		/// rebuilt by GetMessage.
		/// </summary>
		public Guid ClipboardOwnerId { get; set; } = Guid.Empty;
		public Guid ContentId { get; private set; }

		/// <summary>
		/// Leaves SenderId as Guid.Empty, and that value is serialized unless SenderId is set
		/// afterwards.
		/// </summary>
		public AskForClipboardMessage(Guid requestId, Guid contentId)
        {
            RequestId = requestId;
            ContentId = contentId;
		}

		public AskForClipboardMessage(Guid requestId, Guid senderId, Guid contentId)
		{
			RequestId = requestId;
            SenderId = senderId;
			ContentId = contentId;
		}

		public override MessageType Type => MessageType.AskForClipboard;

        public override byte[] GetRawMessage()
        {
            var messageLength = 6 + 16 + 16 + 16; //min of 6 bytes (messageTypeByte + 0 + 4 messageLength bytes)
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.AskForClipboard;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            var offset = 6;
            Buffer.BlockCopy(RequestId.ToByteArray(), 0, result, offset, 16);
            offset += 16;
            Buffer.BlockCopy(SenderId.ToByteArray(), 0, result, offset, 16);
            offset += 16;
			Buffer.BlockCopy(ContentId.ToByteArray(), 0, result, offset, 16);

			return result;
        }

        /// <summary>
        /// Needs at least 54 bytes, since a shorter array makes Buffer.BlockCopy throw. The header
        /// type and length are not checked here.
        /// </summary>
        public static GenericMessage GetMessage(byte[] message)
        {
            var offset = 6;

            var requestIdBytes = new byte[16];
            Buffer.BlockCopy(message, offset, requestIdBytes, 0, 16);
            var requestId = new Guid(requestIdBytes);
            offset += 16;

            var senderIdBytes = new byte[16];
            Buffer.BlockCopy(message, offset, senderIdBytes, 0, 16);
            var senderId = new Guid(senderIdBytes);
            offset += 16;

            var contentIdBytes = new byte[16];
            Buffer.BlockCopy(message, offset, contentIdBytes, 0, 16);
            var contentId = new Guid(contentIdBytes);

            return new AskForClipboardMessage(requestId, senderId, contentId);            
        }
    }
}
