/*
 * Serializes what a viewer sends when it connects to a room: identifiers, credentials, role and
 * language name. GetRawMessage writes a 22-byte header, the five strings back to back, then a
 * trailing two-byte language length and the language name. GetMessage walks the same offsets by
 * adding up the string lengths stored in the header. It reads the language only when the message
 * extends past the fixed fields, so a message without that trailer gets the default.
 * ParseProtocolVersion reads just the version byte.
 */
using Common.Client.Models;
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class ViewerConnectionMessage : GenericMessage
    {
        public string RoomId { get; private set; }

        public string Username { get; private set; }

        public int UserId { get; private set; }

        public string MachineId { get; private set; }

        public string ComputerName { get; private set; }

        public string Password { get; private set; }
        /// <summary>
        /// This role byte indicates to the service the ability of the viewer to control or not. Values are "control" (1) or "viewonly" (0)
        /// </summary>
        public byte Role { get; private set; }

        /// <summary>
        /// Used when a received message carries no language trailer.
        /// </summary>
        public string EnglishLanguageNameUsed { get; private set; } = DefaultEnglishLanguageNameUsed;
        public const string DefaultEnglishLanguageNameUsed = "English";

        public ViewerConnectionMessage(string roomId, string username, int userId, string machineId, string computerName, string password, byte role, string englishLanguageNameUsed)
        {
            RoomId = roomId;
            Username = username;
            UserId = userId;
            MachineId = machineId;
            ComputerName = computerName;
            Password = password;
            Role = role;
            EnglishLanguageNameUsed = englishLanguageNameUsed;
        }

        public override MessageType Type { get { return MessageType.ViewerConnection; } }

        public override byte[] GetRawMessage()
        {
            byte[] roomId = System.Text.Encoding.UTF8.GetBytes(RoomId);
            byte[] username = System.Text.Encoding.UTF8.GetBytes(Username);
            byte[] computerName = System.Text.Encoding.UTF8.GetBytes(ComputerName);
            byte[] password = System.Text.Encoding.UTF8.GetBytes(Password);
            byte[] machineId = System.Text.Encoding.UTF8.GetBytes(MachineId);
            byte[] englishLanguageNameUsed = System.Text.Encoding.UTF8.GetBytes(EnglishLanguageNameUsed);

            // total content size is content sizes plus :
            // - 1 Byte for protocol version
            // - 2 Bytes for the message header
            // - 4 Bytes to store containing message length
            // - 4 Bytes for the userId
            // - 10 Bytes for size of five byte arrays
            // - 1 Byte for role 
            // - 2 bytes for the englishLanguageNameUsed name length
            int length = 1 + 2 + 4 + 4 + 10 + 1 + 2 + roomId.Length + username.Length + computerName.Length + password.Length + machineId.Length + englishLanguageNameUsed.Length;
            // The fixed overhead is 24 bytes: 22 before the strings and 2 for the language length.
            // For example, strings of 4, 5, 6, 0 and 3 bytes plus "English" (7 bytes) give 24 + 25
            // = 49.
            byte[] rawMessage = new byte[length];

            // compose result array
            rawMessage[1] = Convert.ToByte(MessageType.ViewerConnection);

            // then write content length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);

            // This writer always stamps protocol version 2 at byte 6; ParseProtocolVersion reads
            // it back.
            rawMessage[6] = 2;

            // arrays length
            rawMessage[7] = (byte)(roomId.Length / 256);
            // Each length is stored as two bytes, high byte first, so each string must be under
            // 65536 bytes. For example, 300 is written as 1 and 44.
            rawMessage[8] = (byte)(roomId.Length % 256);

            rawMessage[9] = (byte)(username.Length / 256);
            rawMessage[10] = (byte)(username.Length % 256);

            rawMessage[11] = (byte)(computerName.Length / 256);
            rawMessage[12] = (byte)(computerName.Length % 256);

            rawMessage[13] = (byte)(password.Length / 256);
            rawMessage[14] = (byte)(password.Length % 256);

            rawMessage[15] = (byte)(machineId.Length / 256);
            rawMessage[16] = (byte)(machineId.Length % 256);

            // The role sits at byte 17, just before the user id at bytes 18 to 21.
            rawMessage[17] = Role;

            int writeOffset = 18;

            // user id (int)
            Buffer.BlockCopy(BitConverter.GetBytes(this.UserId), 0, rawMessage, writeOffset, 4);
            writeOffset += 4;

            // roomId
            Buffer.BlockCopy(roomId, 0, rawMessage, writeOffset, roomId.Length);
            writeOffset += roomId.Length;

            // username
            Buffer.BlockCopy(username, 0, rawMessage, writeOffset, username.Length);
            writeOffset += username.Length;

            // computerName            
            Buffer.BlockCopy(computerName, 0, rawMessage, writeOffset, computerName.Length);
            writeOffset += computerName.Length;

            // password            
            Buffer.BlockCopy(password, 0, rawMessage, writeOffset, password.Length);
            writeOffset += password.Length;

            // machineId            
            Buffer.BlockCopy(machineId, 0, rawMessage, writeOffset, machineId.Length);
            writeOffset += machineId.Length;

            // Language name used length
            rawMessage[writeOffset] = (byte)(englishLanguageNameUsed.Length / 256);
            // The language length is written after the variable-length strings, not in the header,
            // so readers must compute its position.
            writeOffset += 1;
            rawMessage[writeOffset] = (byte)(englishLanguageNameUsed.Length % 256);
            writeOffset += 1;

            // Language name used           
            Buffer.BlockCopy(englishLanguageNameUsed, 0, rawMessage, writeOffset, englishLanguageNameUsed.Length);


            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The strings start at offset 22, right after the 4-byte user id.
            int userId = BitConverter.ToInt32(message, 18);
            int roomIdlength = (message[7] * 256) + (message[8]);
            string roomId = System.Text.Encoding.UTF8.GetString(message, 22, roomIdlength);
            int usernameLength = (message[9] * 256) + (message[10]);
            string username = System.Text.Encoding.UTF8.GetString(message, 22 + roomIdlength, usernameLength);
            int computernameLength = (message[11] * 256) + (message[12]);
            string computerName = System.Text.Encoding.UTF8.GetString(message, 22 + roomIdlength + usernameLength, computernameLength);
            int passwordlength = (message[13] * 256) + (message[14]);
            string password = System.Text.Encoding.UTF8.GetString(message, 22 + roomIdlength + usernameLength + computernameLength, passwordlength);
            int machineIdlength = (message[15] * 256) + (message[16]);
            string machineId = System.Text.Encoding.UTF8.GetString(message, 22 + roomIdlength + usernameLength + computernameLength + passwordlength, machineIdlength);
            byte role = message[17];

            // This is the offset of the language bytes, just after their two length bytes. With
            // string lengths 4, 5, 6, 0 and 3 it is 22 + 18 + 2 = 42, and the length sits at bytes
            // 40 and 41.
            int englishLanguageNameUsedPosition = 22 + roomIdlength + usernameLength + computernameLength + passwordlength + machineIdlength +2;
            string englishLanguageNameUsed = DefaultEnglishLanguageNameUsed;
            // A message that ends at this offset keeps the default, which covers both senders that
            // omit the trailer and an empty language name.
            if (message.Length > englishLanguageNameUsedPosition)
            {
                int englishLanguageNameUsedlength = (message[englishLanguageNameUsedPosition - 2] * 256) + (message[englishLanguageNameUsedPosition - 1]);
                englishLanguageNameUsed = System.Text.Encoding.UTF8.GetString(message, englishLanguageNameUsedPosition, englishLanguageNameUsedlength);
            }

            return new ViewerConnectionMessage($"{roomId}", username, userId, machineId, computerName, password, role, englishLanguageNameUsed);
        }

        public static int ParseProtocolVersion(byte[] message)
        {
            // Read independently of GetMessage, so the version is known before the rest of the
            // message is parsed.
            return message[6];
        }
    }
}
