/*
 * Carries an upload command: an action byte, an upload id, the total file length, a clipboard flag
 * and a file name. The layout is the action at 6, the id at 7–10, the flag at 11, the file length
 * at 12–19, the name length as a 4-byte int at 20–23, and the UTF-8 name from 24. The sibling
 * messages store lengths as two big-endian bytes, but this name length uses BitConverter and so
 * follows the platform's byte order.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class UploadMessage : GenericMessage
	{
		public UploadAction Action { get; private set; }
		public int UploadId { get; private set; }
		public long FileLength { get; private set; }
		public string FileName { get; private set; }

		public bool IsForClipboard { get; private set; }

		public UploadMessage(UploadAction action, int uploadId, long fileLength, string filename, bool isForClipboard = false)
		{
			Action = action;
			UploadId = uploadId;
			FileLength = fileLength;
			FileName = filename;
			IsForClipboard = isForClipboard;
		}

		public override MessageType Type => MessageType.UploadCommand;
		public override byte[] GetRawMessage()
		{
			var bytesFilename = Encoding.UTF8.GetBytes(FileName);
			// 24 = 6 header + 1 action + 4 id + 1 flag + 8 length + 4 name length; an 11-byte name
			// gives 35.
			var messageLength = 24 + bytesFilename.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UploadCommand;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = (byte)Action;
			Buffer.BlockCopy(BitConverter.GetBytes(UploadId), 0, message, 7, 4);
			message[11] = (byte)(IsForClipboard ? 1 : 0);
			Buffer.BlockCopy(BitConverter.GetBytes(FileLength), 0, message, 12, 8);
			Buffer.BlockCopy(BitConverter.GetBytes(bytesFilename.Length), 0, message, 20, 4);

			if (bytesFilename.Length != 0)
			{
				Buffer.BlockCopy(bytesFilename, 0, message, 24, bytesFilename.Length);
			}
			return message;
		}


		public static GenericMessage GetMessage(byte[] message)
		{
			var action = message[6];
			var uploadId = BitConverter.ToInt32(message, 7);
			var isForClipboard = message[11] == 1;
			var fileLength = BitConverter.ToInt64(message, 12);
			var filenameLength = BitConverter.ToInt32(message, 20);
			var filename = Encoding.UTF8.GetString(message, 24, filenameLength);
			return new UploadMessage((UploadAction)action, uploadId, fileLength, filename, isForClipboard);
		}
	}
}
