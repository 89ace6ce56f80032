/*
 * Carries one numbered chunk of an upload: upload id, sequence number, chunk length and the chunk
 * bytes. The frame is an 18-byte front (the header plus three ints at 6, 10 and 14) followed by
 * the data. The static Get* helpers read the ints straight from a raw frame. GetMessage uses them,
 * checks the declared length against the buffer, then copies the data into a new array.
 */
using System;
using System.Net.Security;

namespace Common.Client.Messages
{
	public class UploadFileMessage : GenericMessage
	{
		/// <summary>
		/// 65518 plus the 18-byte front gives 65536 bytes per frame.
		/// </summary>
		public const int MaxFilePartLength = 65518;

		public int UploadId { get; private set; }
		public int SequenceNumber { get; private set; }
		public int FilePartLength { get; private set; }
		public byte[] FilePartData { get; private set; }

		public UploadFileMessage(int uploadId, int sequenceNumber, byte[] data, int length)
		{
			UploadId = uploadId;
			SequenceNumber = sequenceNumber;
			FilePartData = data;
			FilePartLength = length;
		}

		/// <summary>
		/// Sets the length to zero and drops the reference to the chunk data.
		/// </summary>
		public void Clear()
		{
			FilePartLength = 0;
			FilePartData = null;
		}

		public override MessageType Type => MessageType.UploadFile;
		public override byte[] GetRawMessage()
		{
			var messageLength = 18 + FilePartLength;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UploadFile;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			Buffer.BlockCopy(BitConverter.GetBytes(UploadId), 0, message, 6, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, message, 10, 4);
			Buffer.BlockCopy(BitConverter.GetBytes(FilePartLength), 0, message, 14, 4);

			Buffer.BlockCopy(FilePartData, 0, message, 18, FilePartLength);
			return message;
		}

		public static int GetUploadId(byte[] message) => BitConverter.ToInt32(message, 6);
		public static int GetSequenceNumber(byte[] message) => BitConverter.ToInt32(message, 10);
		public static int GetFilePartLength(byte[] message) => BitConverter.ToInt32(message, 14);

		public static GenericMessage GetMessage(byte[] message, SslStream sslStream, int bytesRead)
		{
			var uploadId = GetUploadId(message);
			var sequenceNumber = GetSequenceNumber(message);
			var filePartLength = GetFilePartLength(message);
			// Rejects a negative length or one larger than the bytes after offset 18: a 100-byte
			// buffer allows at most 82.
			if (filePartLength < 0 || filePartLength > message.Length - 18)
			{
				throw new ArgumentException("File part length does not match the message length.", nameof(message));
			}

			var data = new byte[filePartLength];
			Buffer.BlockCopy(message, 18, data, 0, filePartLength);
			return new UploadFileMessage(uploadId, sequenceNumber, data, filePartLength);
		}
	}
}
