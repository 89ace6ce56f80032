/*
 * Encodes a single capture on/off flag as a 7-byte frame: the 6-byte header plus one flag byte at
 * offset 6.
 */
using System;

namespace Common.Client.Messages
{
	public class ChangeCaptureStateMessage : GenericMessage
	{
		public bool DoCapture { get; private set; }

		public ChangeCaptureStateMessage(bool doCapture)
		{
			DoCapture = doCapture;
		}

		public override MessageType Type => MessageType.ChangeCaptureState;
		public override byte[] GetRawMessage()
		{
			var messageLength = 7;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.ChangeCaptureState;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = DoCapture ? (byte)1 : (byte)0;
			return message;
		}

		/// <summary>
		/// Only a byte equal to 1 reads as true; any other value, not just 0, reads as false.
		/// </summary>
		public static GenericMessage GetMessage(byte[] message) => new ChangeCaptureStateMessage(message[6] == 1);
	}
}
