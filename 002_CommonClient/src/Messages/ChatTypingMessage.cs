/*
 * Tells peers that a user is typing. The frame is the 6-byte header, a 2-byte big-endian username
 * length and the UTF-8 username, written by GetRawMessage and read by GetMessage.
 */
#region using

using System;
using System.Text;
using Common.Client.Helpers;

#endregion

namespace Common.Client.Messages
{
    public class ChatTypingMessage : GenericMessage
    {
        public string Username { get; private set; } 

        public ChatTypingMessage(string username)
        {
            Username = username;
        }

        public override MessageType Type => MessageType.ChatTyping;

        public override byte[] GetRawMessage()
        {
            var usernameBytes = Encoding.UTF8.GetBytes(Username);
            
            // Unlike in ChatMessage, the username is not capped, so the total is 8 plus its UTF-8
            // byte count.
            var messageLength = 6 + 2 + usernameBytes.Length;
            
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.ChatTyping;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            result[6] = (byte)(usernameBytes.Length / 256);
            result[7] = (byte)(usernameBytes.Length % 256);
            Buffer.BlockCopy(usernameBytes, 0, result, 8, usernameBytes.Length);
            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The length is rebuilt from bytes 6 and 7 as high * 256 + low, and the name itself
            // starts at byte 8.
            var usernameBytesCount = message[6] * 256 + message[7];
            var username = Encoding.UTF8.GetString(message, 8, usernameBytesCount);

            return new ChatTypingMessage(username);
        }
    }
}
