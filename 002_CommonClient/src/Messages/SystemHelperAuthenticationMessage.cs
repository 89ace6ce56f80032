/*
 * Sends one secret string as a frame: the header, its UTF-8 byte length in two big-endian bytes at
 * offsets 6–7, then the bytes from offset 8, so a 10-byte secret gives an 18-byte frame.
 * GetMessage reads the length and decodes exactly that many bytes.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class SystemHelperAuthenticationMessage : GenericMessage
	{
		public string Secret { get; private set; }
		public SystemHelperAuthenticationMessage(string secret) => Secret = secret;

		public override MessageType Type => MessageType.SystemHelperAuthentication;
		public override byte[] GetRawMessage()
		{
			var bytesSecret = Encoding.UTF8.GetBytes(Secret);
			var messageLength = 8 + bytesSecret.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.SystemHelperAuthentication;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = (byte)(bytesSecret.Length / 256);
			message[7] = (byte)(bytesSecret.Length % 256);

			Buffer.BlockCopy(bytesSecret, 0, message, 8, bytesSecret.Length);

			return message;
		}

		public static GenericMessage GetMessage(byte[] message)
		{
			var secretLength = message[6] * 256 + message[7];
			return new SystemHelperAuthenticationMessage(Encoding.UTF8.GetString(message, 8, secretLength));
		}
	}
}
