/*
 * Carries a request, or a reply, about rerunning with administrator rights. It holds a request
 * flag, a status byte, the sender's Guid, and a UTF-8 user name and password. The layout is the
 * header, the flag at 6, the status at 7, two big-endian two-byte string lengths at 8–11, the Guid
 * at 12–27, and both strings back to back from 28. GetStatusText turns the three failure statuses
 * into translated text through Lang.Translate.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class RerunAsAdminMessage : GenericMessage
    {
        public string AdminUsername { get; set; }
        public string AdminPassword { get; set; }
        public Guid SenderId { get; set; } = Guid.Empty;
        public bool IsRequest { get; set; }

        /// <summary>
        /// Stored in the single byte at offset 7. GetMessage casts the received byte straight back
        /// to this type.
        /// </summary>
        public enum Statuses : byte
        {
            Pending = 1,
            Success = 2,
            InvalidCredentials = 3,
            SharerIsNotConnected = 4,
            UserIsNotAnAdmin = 5,
        }

        /// <summary>
        /// Instances built with the parameterless constructor start as Pending.
        /// </summary>
        public Statuses Status { get; set; } = Statuses.Pending;

        public RerunAsAdminMessage() { }

        public RerunAsAdminMessage(string adminUsername, string adminPassword, Guid senderId, bool isRequest, Statuses status)
        {
            AdminUsername = adminUsername;
            AdminPassword = adminPassword;
            SenderId = senderId;
            IsRequest = isRequest;
            Status = status;
        }

        public override MessageType Type => MessageType.RerunAsAdmin;

        public override byte[] GetRawMessage()
        {
            var adminUsernameBytes = Encoding.UTF8.GetBytes(AdminUsername);
            var adminPasswordBytes = Encoding.UTF8.GetBytes(AdminPassword);

            // 28 fixed bytes plus both strings. For example, "admin" and an 8-byte password give
            // 41 bytes.
            var rawMessageLength = 4 + 2 + 1 + 1 + 2 + 2 + 16 + adminUsernameBytes.Length + adminPasswordBytes.Length;

            var rawMessage = new byte[rawMessageLength];
            rawMessage[1] = (byte)MessageType.RerunAsAdmin;

            Buffer.BlockCopy(BitConverter.GetBytes(rawMessageLength), 0, rawMessage, 2, 4);

            rawMessage[6] = IsRequest ? (byte)1 : (byte)0;
            rawMessage[7] = (byte)Status;
            // Lengths are split into a high and a low byte, so each string can be up to 65535
            // bytes.
            rawMessage[8] = (byte)(adminUsernameBytes.Length / 256);
            rawMessage[9] = (byte)(adminUsernameBytes.Length % 256);
            rawMessage[10] = (byte)(adminPasswordBytes.Length / 256);
            rawMessage[11] = (byte)(adminPasswordBytes.Length % 256);

            Buffer.BlockCopy(SenderId.ToByteArray(), 0, rawMessage, 12, 16);

            Buffer.BlockCopy(adminUsernameBytes, 0, rawMessage, 12 + 16, adminUsernameBytes.Length);
            // The password begins right after the user name, so a reader needs the user name's
            // length to find it.
            Buffer.BlockCopy(adminPasswordBytes, 0, rawMessage, 12 + 16 + adminUsernameBytes.Length, adminPasswordBytes.Length);

            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var isRequest = message[6] == 1;
            var status = (Statuses)message[7];

            // Joins the high and low bytes written at 8–9. The password's length, at 10–11, is
            // read the same way below.
            var adminUsernameLength = message[8] * 256 + message[9];
            var adminUsername = Encoding.UTF8.GetString(message, 12 + 16, adminUsernameLength);

            var adminPasswordLength = message[10] * 256 + message[11];
            var adminPassword = Encoding.UTF8.GetString(message, 12 + 16 + adminUsernameLength, adminPasswordLength);

            var senderIdBytes = new byte[16];
            Buffer.BlockCopy(message, 12, senderIdBytes, 0, 16);
            var senderId = new Guid(senderIdBytes);

            return new RerunAsAdminMessage(adminUsername, adminPassword, senderId, isRequest, status);
        }

        /// <summary>
        /// Pending, Success and any other value give an empty string; only the three failure
        /// statuses have text.
        /// </summary>
        public string GetStatusText()
        {
            var text = "";
            switch (Status)
            {
                case Statuses.InvalidCredentials:
                    text = Lang.Translate("V3", "InvalidAdminCredentials");
                    break;
                case Statuses.SharerIsNotConnected:
                    text = Lang.Translate("V3", "SharerIsNotConnected");
                    break;
                case Statuses.UserIsNotAnAdmin:
                    text = Lang.Translate("V3", "UserIsNotAnAdmin");
                    break;
            }

            return text;
        }
    }
}
