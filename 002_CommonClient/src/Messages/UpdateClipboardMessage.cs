/*
 * Announces a clipboard change as a fixed 46-byte frame: the creation time as 8-byte ticks at
 * offset 6, the clipboard GUID at 14 and the initial request GUID at 30. GetMessage rebuilds the
 * DateTime from the ticks alone, so its Kind is not carried and comes back Unspecified.
 */
using System;

namespace Common.Client.Messages
{
	public class UpdateClipboardMessage : GenericMessage
	{
		public DateTime CreatedAt { get; private set; }
		/// <summary>
		/// ClipboardId and FromInitialClipboardRequestId stay publicly settable after construction,
		/// unlike CreatedAt, so a frame holds their values at the moment GetRawMessage runs.
		/// </summary>
		public Guid ClipboardId { get; set; }
		public Guid FromInitialClipboardRequestId { get; set; } = Guid.Empty;

		public UpdateClipboardMessage(DateTime createdAt, Guid clipboardId, Guid fromInitialRequestId)
		{
			CreatedAt = createdAt;
			ClipboardId = clipboardId;
			FromInitialClipboardRequestId = fromInitialRequestId;
		}

		public override MessageType Type => MessageType.UpdateClipboard;
		public override byte[] GetRawMessage()
		{
			var bytesCreatedAt = BitConverter.GetBytes(CreatedAt.Ticks);
			// 46 = 6 header + 8 ticks + 16 + 16.
			var messageLength = 46;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UpdateClipboard;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			Buffer.BlockCopy(bytesCreatedAt, 0, message, 6, 8);
			Buffer.BlockCopy(ClipboardId.ToByteArray(), 0, message, 14, 16);
			Buffer.BlockCopy(FromInitialClipboardRequestId.ToByteArray(), 0, message, 30, 16);
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var createdAt = BitConverter.ToInt64(message, 6);

			var bytesClipboardId = new byte[16];
			Buffer.BlockCopy(message, 14, bytesClipboardId, 0, 16);
			var clipboardId = new Guid(bytesClipboardId);
			var bytesFromInitialClipboardRequestId = new byte[16];
			Buffer.BlockCopy(message, 30, bytesFromInitialClipboardRequestId, 0, 16);
			var fromInitialClipboardRequestId = new Guid(bytesFromInitialClipboardRequestId);
			return new UpdateClipboardMessage(new DateTime(createdAt), clipboardId, fromInitialClipboardRequestId);
		}

		public override string ToString()
		{
			return $"[id: {ClipboardId}, createdat: {CreatedAt}, frominitialrequestid: {FromInitialClipboardRequestId}]";
		}
	}
}
