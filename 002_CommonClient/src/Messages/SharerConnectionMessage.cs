/*
 * Announces a sharer joining. It carries the room id, display name, user id, session id, machine
 * user name and fingerprint, an unattended flag, and the English name of the language in use. The
 * layout is the header, version byte 2 at offset 6, the flag at 7, four big-endian two-byte string
 * lengths at 8–15, and the session id at 16–19. The four strings follow back to back from 20, then
 * the user id, then a two-byte length and the language name. GetMessage works out each string's
 * offset by adding the lengths before it. It falls back to "English" when no bytes remain after
 * the language length field. ParseProtocolVersion reads only byte 6.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class SharerConnectionMessage : GenericMessage
    {
        /// <summary>
        /// Language name used when a received message carries no language text.
        /// </summary>
        public const string DefaultEnglishLanguageNameUsed = "English";

        public string RoomId { get; private set; }
        public string DisplayName { get; private set; }
        public int UserId { get; private set; }
        public int SessionId { get; private set; }
        public string MachineUsername { get; private set; }
        public string MachineFingerprint { get; private set; }
        public bool IsUnattended { get; private set; }

        public string EnglishLanguageNameUsed { get; private set; } = DefaultEnglishLanguageNameUsed;

        public SharerConnectionMessage(string roomId, string displayName, int userId, bool isUnattended, string machineUsername, string machineFingerprint, int sessionId, string englishLanguageNameUsed)
        {
            RoomId = roomId;
            DisplayName = displayName;
            UserId = userId;
            IsUnattended = isUnattended;
            MachineUsername = machineUsername;
            MachineFingerprint = machineFingerprint;
            SessionId = sessionId;
            EnglishLanguageNameUsed = englishLanguageNameUsed;
        }

        public override MessageType Type => MessageType.SharerConnection;

        public override byte[] GetRawMessage()
        {
            var displayNameBytes = Encoding.UTF8.GetBytes(DisplayName);
            var roomIdBytes = Encoding.UTF8.GetBytes(RoomId);
            var machineUsernameBytes = Encoding.UTF8.GetBytes(MachineUsername);
            var machineFingerprintBytes = Encoding.UTF8.GetBytes(MachineFingerprint);
            var englishLanguageNameUsedBytes = Encoding.UTF8.GetBytes(EnglishLanguageNameUsed);

            // 20 fixed bytes before the strings (header, version, flag, four lengths, session id),
            // then 4 for the user id, 2 for the language length and the language text. With four
            // empty strings and "English", the message is 33 bytes.
            var rawMessageLength = 4 + 2 + 1 + 1 + 2 * 4 + 4 + displayNameBytes.Length + roomIdBytes.Length + machineUsernameBytes.Length + machineFingerprintBytes.Length + 4 + 2 + englishLanguageNameUsedBytes.Length;
            var rawMessage = new byte[rawMessageLength];
            rawMessage[1] = (byte)MessageType.SharerConnection;
            Buffer.BlockCopy(BitConverter.GetBytes(rawMessageLength), 0, rawMessage, 2, 4);
            // Every message built here carries version 2 at offset 6, which ParseProtocolVersion
            // returns.
            rawMessage[6] = 2;
            rawMessage[7] = (byte)(IsUnattended ? 1 : 0);
            rawMessage[8] = (byte)(displayNameBytes.Length / 256);
            rawMessage[9] = (byte)(displayNameBytes.Length % 256);
            rawMessage[10] = (byte)(roomIdBytes.Length / 256);
            rawMessage[11] = (byte)(roomIdBytes.Length % 256);
            rawMessage[12] = (byte)(machineUsernameBytes.Length / 256);
            rawMessage[13] = (byte)(machineUsernameBytes.Length % 256);
            rawMessage[14] = (byte)(machineFingerprintBytes.Length / 256);
            rawMessage[15] = (byte)(machineFingerprintBytes.Length % 256);
            // i tracks the write position through the variable part, starting with the session id
            // at 16, so the strings begin at 20.
            var i = 16;
            Buffer.BlockCopy(BitConverter.GetBytes(SessionId), 0, rawMessage, i, 4);
            i += 4;
            Buffer.BlockCopy(displayNameBytes, 0, rawMessage, i, displayNameBytes.Length);
            i += displayNameBytes.Length;
            Buffer.BlockCopy(roomIdBytes, 0, rawMessage, i, roomIdBytes.Length);
            i += roomIdBytes.Length;
            Buffer.BlockCopy(machineUsernameBytes, 0, rawMessage, i, machineUsernameBytes.Length);
            i += machineUsernameBytes.Length;
            Buffer.BlockCopy(machineFingerprintBytes, 0, rawMessage, i, machineFingerprintBytes.Length);
            i += machineFingerprintBytes.Length;
            Buffer.BlockCopy(BitConverter.GetBytes(UserId), 0, rawMessage, i, 4);
            i += 4;
            // The language length goes high byte first, just before the language text.
            rawMessage[i] = (byte)(englishLanguageNameUsedBytes.Length / 256);
            i += 1;
            rawMessage[i] = (byte)(englishLanguageNameUsedBytes.Length % 256);
            i += 1;
            Buffer.BlockCopy(englishLanguageNameUsedBytes, 0, rawMessage, i, englishLanguageNameUsedBytes.Length);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var isUnattended = message[7] == 1;
            var displayNameLength = message[8] * 256 + message[9];
            // The display name starts at 20, right after the session id. Each following string's
            // offset adds the lengths read before it.
            var displayName = Encoding.UTF8.GetString(message, 20, displayNameLength);
            var roomIdLength = message[10] * 256 + message[11];
            var roomId = Encoding.UTF8.GetString(message, 20 + displayNameLength, roomIdLength);
            var machineUsernameLength = message[12] * 256 + message[13];
            var machineUsername = Encoding.UTF8.GetString(message, 20 + displayNameLength + roomIdLength, machineUsernameLength);
            var machineFingerprintLength = message[14] * 256 + message[15];
            var machineFingerprint = Encoding.UTF8.GetString(message, 20 + displayNameLength + roomIdLength + machineUsernameLength, machineFingerprintLength);
            // The session id is at fixed offset 16, ahead of the strings, so it does not depend on
            // the decoded lengths.
            var sessionId = BitConverter.ToInt32(message, 16);

            // The user id follows the fourth string. For example, strings of 5, 8, 4 and 10 bytes
            // put it at 47.
            var userIdPosition = 20 + displayNameLength + roomIdLength + machineUsernameLength + machineFingerprintLength;
            var userId = BitConverter.ToInt32(message, userIdPosition);

            // The language text starts 6 bytes past the user id: 4 for the id and 2 for its
            // length.
            var messageLanguagePosition = 20 + displayNameLength + roomIdLength + machineUsernameLength + machineFingerprintLength + 4 + 2;
            var messageLanguageName = DefaultEnglishLanguageNameUsed;
            // The language is read only if bytes remain past its length field. An empty language
            // name therefore comes back as "English".
            if (message.Length > messageLanguagePosition)
            {
                var messageLanguageLength = message[messageLanguagePosition - 2] * 256 + message[messageLanguagePosition - 1];
                messageLanguageName = Encoding.UTF8.GetString(message, messageLanguagePosition, messageLanguageLength);
            }
            return new SharerConnectionMessage(roomId, displayName, userId, isUnattended, machineUsername, machineFingerprint, sessionId, messageLanguageName);
        }

        public static int ParseProtocolVersion(byte[] message)
        {
            return message[6];
        }
    }
}
