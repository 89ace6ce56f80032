/*
 * Carries chat text tagged with a language name and a message GUID. The layout is the header, two
 * big-endian lengths at 6–7 (language name) and 8–9 (text), the GUID at 10–25, then the language
 * name from 26 with the text right after it. Both construction paths pass an id, so the
 * Guid.NewGuid default on Id is always replaced.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
	public class TranslatedChatMessage : GenericMessage
	{
		public Guid Id { get; private set; } = Guid.NewGuid();
		public string EnglishLanguageName { get; private set;}
		public string Text { get; private set; }

		public TranslatedChatMessage(Guid id, string englishLanguageName, string text)
		{
			Id = id;
			EnglishLanguageName = englishLanguageName;
			Text = text;
		}

		public override MessageType Type => MessageType.TranslatedChat;
		public override byte[] GetRawMessage()
		{
			var bytesLanguageName = Encoding.UTF8.GetBytes(EnglishLanguageName);
			var bytesText = Encoding.UTF8.GetBytes(Text);
			// 26 = 6 header + 4 length bytes + 16 GUID; a 7-byte name and a 20-byte text give 53.
			var messageLength = 26 + bytesLanguageName.Length + bytesText.Length;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.TranslatedChat;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = (byte)(bytesLanguageName.Length / 256);
			message[7] = (byte)(bytesLanguageName.Length % 256);
			message[8] = (byte)(bytesText.Length / 256);
			message[9] = (byte)(bytesText.Length % 256);
			Buffer.BlockCopy(Id.ToByteArray(), 0, message, 10, 16);

			Buffer.BlockCopy(bytesLanguageName, 0, message, 26, bytesLanguageName.Length);
			Buffer.BlockCopy(bytesText, 0, message, 26 + bytesLanguageName.Length, bytesText.Length);
			return message;
		}


		public static GenericMessage GetMessage(byte[] message)
		{
			var languageNameLength = message[6] * 256 + message[7];
			var textLength = message[8] * 256 + message[9];
			var languageName = Encoding.UTF8.GetString(message, 26, languageNameLength);
			// The text offset depends on the decoded name length: with a 7-byte name the text
			// starts at 33.
			var text = Encoding.UTF8.GetString(message, 26 + languageNameLength, textLength);
			var idArr = new byte[16];
			Buffer.BlockCopy(message, 10, idArr, 0, 16);
			var id = new Guid(idArr);

			return new TranslatedChatMessage(id, languageName, text);
		}
	}
}
