/*
 * Reports a connected/disconnected flag in a 7-byte frame whose offset 6 holds 1 for connected and
 * 0 otherwise. Decoding treats only 1 as connected, so any other byte value reads as disconnected.
 */
using System;

namespace Common.Client.Messages
{
	public class SystemHelperConnectedStateMessage : GenericMessage
	{
		public bool IsConnected { get; private set; }

		public SystemHelperConnectedStateMessage(bool isConnected) => IsConnected = isConnected;

		public override MessageType Type => MessageType.SystemHelperConnectedState;
		public override byte[] GetRawMessage()
		{
			var messageLength = 7;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.SystemHelperConnectedState;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = IsConnected ? (byte)1 : (byte)0;
			return message;
		}

		public static GenericMessage GetMessage(byte[] message) => new SystemHelperConnectedStateMessage(message[6] == 1);
	}
}
