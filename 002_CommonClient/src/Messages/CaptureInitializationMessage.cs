/*
 * Serializes and parses a fixed 26-byte frame that carries a shared screen index and two frame
 * counters. GetRawMessage writes the shared header, with the type at byte 1 and the total length
 * at bytes 2–5, and then the payload. The static GetMessage reads the same offsets back, so the
 * two methods must change together.
 */
using System;

namespace Common.Client.Messages
{
	public class CaptureInitializationMessage : GenericMessage
	{
		public int ScreenSharedIndex { get; private set; }
		public long KeyFrameId { get; private set; }
		public long FrameId { get; private set; }

		public CaptureInitializationMessage(int screenSharedIndex, long keyFrameId, long frameId)
		{
			ScreenSharedIndex = screenSharedIndex;
			KeyFrameId = keyFrameId;
			FrameId = frameId;
		}

		public override MessageType Type => MessageType.CaptureInitializationMessage;
		public override byte[] GetRawMessage()
		{
			// 26 is the 6-byte header plus a 4-byte int and two 8-byte longs (6+4+8+8).
			var messageLength = 26;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.CaptureInitializationMessage;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			Buffer.BlockCopy(BitConverter.GetBytes(ScreenSharedIndex), 0, message, 6, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(KeyFrameId), 0, message, 10, 8);
			Buffer.BlockCopy(BitConverter.GetBytes(FrameId), 0, message, 18, 8);
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var screenSharedIndex = BitConverter.ToInt32(message, 6);
			var keyFrameId = BitConverter.ToInt64(message, 10);
			var frameId = BitConverter.ToInt64(message, 18);
			return new CaptureInitializationMessage(screenSharedIndex, keyFrameId, frameId);
		}
	}
}
