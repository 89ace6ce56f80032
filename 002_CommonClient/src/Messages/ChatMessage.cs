/*
 * Carries a chat line with its sender, an id and a send time. GetRawMessage lays out the 6-byte
 * header, two 2-byte big-endian lengths (username, then text), the UTF-8 username and text, the
 * 16-byte id and the 8-byte tick count. GetMessage reverses that layout and treats a missing id or
 * time as absent. After decoding, lines from the RELAY user that announce a join or a leave are
 * rewritten into translated system messages.
 */
#region using

using System;
using System.Text;
using Common.Client.Helpers;

#endregion

namespace Common.Client.Messages
{
    public class ChatMessage : GenericMessage
    {
        #region Properties

        public static int UserNameMaxSize = 1024;
        /// <summary>
        /// Reserves the username cap plus 34 bytes of overhead (6 header + 2 + 2 length fields + 16
        /// id + 8 time). A message with both fields at their caps is therefore exactly
        /// MaxBufferLength bytes long.
        /// </summary>
        public static int TextMaxSize = MaxBufferLength - UserNameMaxSize - 2 - 4 - 2 - 2 - 8 - 16;

        public string Username { get; private set; }
        public string Text { get; private set; }
        public Guid Id { get; private set; } = Guid.NewGuid();
        /// <summary>
        /// Defaults to the current UTC time shifted by NetworkTimeHelper.TimeOffsetInMs. The
        /// constructors overwrite it only when sentTime is given.
        /// </summary>
        public DateTime SentTime { get; private set; } = DateTime.UtcNow.AddMilliseconds(NetworkTimeHelper.TimeOffsetInMs);

        #endregion

        public ChatMessage(string username, string text, DateTime? sentTime = null)
        {
            Username = username;
            Text = text;
            if (sentTime != null)
            {
                SentTime = sentTime.Value;
            }
        }

        /// <summary>
        /// Takes an explicit id, which is used when rebuilding a received message; a Guid.Empty id
        /// is kept as given.
        /// </summary>
        public ChatMessage(string username, string text, Guid id, DateTime? sentTime = null)
        {
            Username = username;
            Text = text;
            Id = id;
            if (sentTime != null)
            {
                SentTime = sentTime.Value;
            }
        }

        public override MessageType Type => MessageType.Chat;

        public override byte[] GetRawMessage()
        {
            // Both caps are counted in UTF-8 bytes, not in characters.
            var usernameBytes = Encoding.UTF8.GetBytes(Username);
            
            // limit username to UserNameMaxSize bytes
            var usernameBytesCount = usernameBytes.Length > UserNameMaxSize
                ? UserNameMaxSize
                : usernameBytes.Length;
            var textBytes = Encoding.UTF8.GetBytes(Text);
            
            // limit text message to less than 2^16 (Max size of datagram messages) - 2 - 2 bytes.
            var textBytesCount = textBytes.Length > TextMaxSize
                ? TextMaxSize
                : textBytes.Length;

            var sentTimeBytesCount = 8;
            var messageLength = 6 + 2 + 2 + usernameBytesCount + textBytesCount + 16 + sentTimeBytesCount;
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.Chat;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            // Lengths are stored high byte first, so 300 becomes the bytes 1 and 44 (1*256 + 44).
            result[6] = (byte)(usernameBytesCount / 256);
            result[7] = (byte)(usernameBytesCount % 256);
            result[8] = (byte)(textBytesCount / 256);
            result[9] = (byte)(textBytesCount % 256);
            Buffer.BlockCopy(usernameBytes, 0, result, 10, usernameBytesCount);
            Buffer.BlockCopy(textBytes, 0, result, 10 + usernameBytesCount, textBytesCount);
            Buffer.BlockCopy(Id.ToByteArray(), 0, result, 10 + usernameBytesCount + textBytesCount, 16);
            // Serializes DateTime.Ticks with BitConverter. The Kind is not sent, and the reader
            // rebuilds the time as UTC.
            var sentTimeBytes = BitConverter.GetBytes(this.SentTime.Ticks);
            Buffer.BlockCopy(sentTimeBytes, 0, result, 10 + usernameBytesCount + textBytesCount + 16, sentTimeBytesCount);

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Rebuilds each length as high*256 + low. The total length in bytes 2–5 is not used
            // here.
            var usernameBytesCount = message[6] * 256 + message[7];
            var textBytesCount = message[8] * 256 + message[9];
            var username = Encoding.UTF8.GetString(message, 10, usernameBytesCount);
            var text = Encoding.UTF8.GetString(message, 10 + usernameBytesCount, textBytesCount);

            var msgId = Guid.Empty;
            var pointer = 10 + usernameBytesCount + textBytesCount;
            // The id is read only if all 16 of its bytes are present; otherwise it stays
            // Guid.Empty.
            if (message.Length >= pointer + 16)
            {
                var idBytes = new byte[16];
                Buffer.BlockCopy(message, pointer, idBytes, 0, 16);
                msgId = new Guid(idBytes);
            }
            var sentTime = DateTime.MinValue; // for support for old versions
            var sentTimePointer = 10 + usernameBytesCount + textBytesCount + 16;
            if (message.Length >= sentTimePointer + 8)
            {
                var sentTicks = BitConverter.ToInt64(message, sentTimePointer);
                sentTime = new DateTime(sentTicks, DateTimeKind.Utc);
            }
            // sentTime is passed as a value, so a frame without time bytes gets SentTime =
            // DateTime.MinValue rather than the current time.
            var result = new ChatMessage(username, text, msgId, sentTime);
            result.RetrieveRelayChatMessageTranslation();
            return result;
        }

        /// <summary>
        /// Acts only when Username is exactly RELAY and the text is "NAME JOINED" or "NAME LEFT"
        /// with a non-empty NAME. For example, "X LEFT" gets the translated System sender and the
        /// USERNAMEHasLeftTheRoom text with %USERNAME% replaced by X. Any other RELAY text is left
        /// unchanged.
        /// </summary>
        private void RetrieveRelayChatMessageTranslation()
        {
            if (!Username.Equals("RELAY")) return;

            if (Text.EndsWith(" JOINED"))
            {
                // A text of just " JOINED" gives an empty name, so it falls through to the LEFT
                // check and stays unchanged.
                var usernameStr = Text.Substring(0, Text.Length - " JOINED".Length);
                if (usernameStr != null && usernameStr.Length > 0)
                {
                    Username = Lang.Translate("V1", "System");
                    Text = Lang.Translate("V1", "USERNAMEHasJoinedTheRoom").Replace("%USERNAME%", usernameStr);
                    return;
                }
            }
            if (Text.EndsWith(" LEFT"))
            {
                var usernameStr = Text.Substring(0, Text.Length - " LEFT".Length);
                if (usernameStr != null && usernameStr.Length > 0)
                {
                    Username = Lang.Translate("V1", "System");
                    Text = Lang.Translate("V1", "USERNAMEHasLeftTheRoom").Replace("%USERNAME%", usernameStr);
                    return;
                }
            }
        }
    }
}
