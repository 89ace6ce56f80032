/*
 * Encodes clipboard text together with a content GUID: the header, a two-byte text length at
 * offsets 6–7, the 16-byte GUID at 8–23, and then the UTF-8 text from offset 24. GetMessage reads
 * the same layout back.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class ShortTextClipboardMessage : GenericMessage
	{
		public static readonly int MaxLength = 1024;

		public string Text { get; private set; }
		public Guid ContentId { get; private set; } = Guid.Empty;

		public ShortTextClipboardMessage(Guid id, string text)
		{
			ContentId = id;
			Text = text;
		}

		public override MessageType Type => MessageType.ShortTextClipboard;
		public override byte[] GetRawMessage()
		{
			var bytesText = Encoding.UTF8.GetBytes(Text);
			var messageLength = 24 + bytesText.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.ShortTextClipboard;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			// The byte length is stored high byte first: 300 bytes becomes 1 and 44, and
			// GetMessage rebuilds it as 1*256+44.
			message[6] = (byte)(bytesText.Length / 256);
			message[7] = (byte)(bytesText.Length % 256);

			Buffer.BlockCopy(ContentId.ToByteArray(), 0, message, 8, 16);

			Buffer.BlockCopy(bytesText, 0, message, 24, bytesText.Length);
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			// The text length comes from this two-byte field, not from the total in the header.
			var textLength = message[6] * 256 + message[7];
			var text = Encoding.UTF8.GetString(message, 24, textLength);
			var id = new byte[16];
			Buffer.BlockCopy(message, 8, id, 0, 16);
			return new ShortTextClipboardMessage(new Guid(id), text);
		}
	}
}
