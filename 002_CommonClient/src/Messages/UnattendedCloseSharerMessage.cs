/*
 * Signals that a sharer should close, with no payload except a version byte. Offset 6 carries 2,
 * which ParseProtocolVersion reads back, while GetMessage reads nothing from the frame.
 */
using System;

namespace Common.Client.Messages
{
	public class UnattendedCloseSharerMessage : GenericMessage
	{
		public UnattendedCloseSharerMessage() { }

		public override MessageType Type => MessageType.UnattendedCloseSharer;
		public override byte[] GetRawMessage()
		{
			var messageLength = 7;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UnattendedCloseSharer;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = 2;
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			return new UnattendedCloseSharerMessage();
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			return message[6];
		}
	}
}
