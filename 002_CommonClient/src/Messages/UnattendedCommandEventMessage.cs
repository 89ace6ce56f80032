/*
 * Carries one command event for an unattended machine: a text type, an output id, a GUID and three
 * UTF-8 strings (client id, text and working directory). It can be built directly or from a
 * ComputerEventPostMessage received as JSON. The frame has a 35-byte front followed by the three
 * strings in that order, each located by a two-byte big-endian length. Offset 6 holds version 2
 * and byte 7 is left at zero.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class UnattendedCommandEventMessage : GenericMessage
	{
		public string UnattendedId { get; private set; }
		public string ClientId { get; private set; }
		public TextType TextType { get; private set; }
		public string Text { get; private set; }
		public string WorkingDirectory { get; private set; }
		public uint OutputId { get; private set; }

		public UnattendedCommandEventMessage(string unattendedId, string clientId, TextType textType, string text, string workingDirectory = "", uint outputId = 0)
		{
			UnattendedId = unattendedId;
			ClientId = clientId;
			TextType = textType;
			Text = text;
			WorkingDirectory = workingDirectory;
			OutputId = outputId;
		}

		/// <summary>
		/// Requires a non-null nested Message. A null working directory becomes "" so that
		/// GetRawMessage can encode it.
		/// </summary>
		public UnattendedCommandEventMessage(ComputerEventPostMessage computerEventPostMessage)
		{
			UnattendedId = computerEventPostMessage.ComputerGuid;
			ClientId = computerEventPostMessage.ClientId;
			TextType = computerEventPostMessage.Message.Type;
			Text = computerEventPostMessage.Message.Text;
			WorkingDirectory = computerEventPostMessage.Message.WorkingDirectory ?? "";
			OutputId = computerEventPostMessage.Message.OutputId;
		}

		public override MessageType Type => MessageType.UnattendedCommandEvent;
		public override byte[] GetRawMessage()
		{
			var bytesClientId = Encoding.UTF8.GetBytes(ClientId);
			var bytesText = Encoding.UTF8.GetBytes(Text);
			var bytesWorkingDirectory = Encoding.UTF8.GetBytes(WorkingDirectory);
			// 35 = 6 header + version byte + spare byte + type byte + 6 length bytes + 4-byte
			// output id + 16-byte GUID.
			var messageLength = 35 + bytesClientId.Length + bytesText.Length + bytesWorkingDirectory.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.UnattendedCommandEvent;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = 2;
			message[8] = (byte)TextType;
			message[9] = (byte)(bytesClientId.Length / 256);
			message[10] = (byte)(bytesClientId.Length % 256);
			message[11] = (byte)(bytesText.Length / 256);
			message[12] = (byte)(bytesText.Length % 256);
			message[13] = (byte)(bytesWorkingDirectory.Length / 256);
			message[14] = (byte)(bytesWorkingDirectory.Length % 256);
			Buffer.BlockCopy(BitConverter.GetBytes(OutputId), 0, message, 15, 4);
			// An empty UnattendedId is sent as Guid.Empty; any other value must parse as a GUID.
			Buffer.BlockCopy((UnattendedId.Equals(string.Empty) ? Guid.Empty : new Guid(UnattendedId)).ToByteArray(), 0, message, 19, 16);

			Buffer.BlockCopy(bytesClientId, 0, message, 35, bytesClientId.Length);
			Buffer.BlockCopy(bytesText, 0, message, 35 + bytesClientId.Length, bytesText.Length);
			if (bytesWorkingDirectory.Length > 0)
			{
				Buffer.BlockCopy(bytesWorkingDirectory, 0, message, 35 + bytesClientId.Length + bytesText.Length, bytesWorkingDirectory.Length);
			}
			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var unattendedIdBytes = new byte[16];
			Buffer.BlockCopy(message, 19, unattendedIdBytes, 0, 16);
			// The id comes back as the Guid's string form, so an id sent as "" arrives as
			// Guid.Empty.ToString() rather than an empty string.
			var unattendedId = new Guid(unattendedIdBytes);
			var textType = (TextType)message[8];
			var outputId = BitConverter.ToUInt32(message, 15);
			var clientIdLength = message[9] * 256 + message[10];
			// Each string is decoded only when its length is nonzero, and each offset adds the
			// lengths before it: with a 4-byte client id and a 10-byte text, the working directory
			// starts at 49.
			var clientId = clientIdLength > 0 ? Encoding.UTF8.GetString(message, 35, clientIdLength) : "";
			var textLength = message[11] * 256 + message[12];
			var text = textLength > 0 ? Encoding.UTF8.GetString(message, 35 + clientIdLength, textLength) : "";
			var workingDirectoryLength = message[13] * 256 + message[14];
			var workingDirectory = workingDirectoryLength > 0 ? Encoding.UTF8.GetString(message, 35 + clientIdLength + textLength, workingDirectoryLength) : "";
			return new UnattendedCommandEventMessage(unattendedId.ToString(), clientId, textType, text, workingDirectory, outputId);
		}

		public static int ParseProtocolVersion(byte[] message)
		{
			return message[6];
		}
	}
}
