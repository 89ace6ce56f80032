using System;

namespace Common.Client.Messages
{
    /// <summary>
    /// This message is send by the Service to a new viewer if an uninitialized join password necessity has been asked for (option is checked in the main application.cs/TrayIcon)
    /// The Service needs to know if the viewer right to join the computer, and viewer should take this message in a dedicated event.
    /// </summary>
    public class ValidatePasswordMessage : GenericMessage
    {
        public bool isValidationAnswer { get; set; }
        public bool IsValidPassword { get; set; }
        public Guid UniqueId { get; private set; }
        public string ViewerGivenPassword { get; private set; }
        public ValidatePasswordMessage(bool isValidationAnswer, bool isValidPassword, Guid uniqueId, string viewerGivenPassword)
        {

            this.isValidationAnswer = isValidationAnswer;
            this.IsValidPassword = isValidPassword;
            this.UniqueId = uniqueId;
            this.ViewerGivenPassword = viewerGivenPassword;

        }
        public override MessageType Type { get { return MessageType.ValidatePassword; } }
        /// <summary>
        /// Layout: byte 1 type, 2..5 total length, 6 answer flag, 7 valid flag, 8..9 password byte
        /// count, 10..25 id, and the password from 26. The size is 26 plus the password bytes.
        /// </summary>
        public override byte[] GetRawMessage()
        {
            byte[] viewerGivenPassword = System.Text.Encoding.UTF8.GetBytes(this.ViewerGivenPassword);

            Int32 length = 8 + 16 + 2 + viewerGivenPassword.Length;

            byte[] rawMessage = new byte[length];

            // Byte 0 is left at zero.
            rawMessage[1] = Convert.ToByte(MessageType.ValidatePassword);

            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);

            rawMessage[6] = this.isValidationAnswer ? Convert.ToByte(1) : Convert.ToByte(0);
            rawMessage[7] = this.IsValidPassword ? Convert.ToByte(1) : Convert.ToByte(0);

            // The count is stored high byte first, so only up to 65535 bytes round-trip.
            rawMessage[8] = (byte)(viewerGivenPassword.Length / 256);
            rawMessage[9] = (byte)(viewerGivenPassword.Length % 256);

            Buffer.BlockCopy(this.UniqueId.ToByteArray(), 0, rawMessage, 10, 16);
            Buffer.BlockCopy(viewerGivenPassword, 0, rawMessage, 26, viewerGivenPassword.Length);

            return rawMessage;

        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Any value other than 1 reads as false.
            bool isValidationAnswer = (message[6] == Convert.ToByte(1));
            bool isValidPassword = (message[7] == Convert.ToByte(1));

            byte[] uniqueGuid = new byte[16];
            Buffer.BlockCopy(message, 10, uniqueGuid, 0, 16);

            Guid uniqueId = new Guid(uniqueGuid);

            int viewerGivenPasswordlength = (message[8] * 256) + (message[9]);
            // The password length comes from bytes 8..9. The total length at 2..5 is not used.
            string viewerGivenPassword = System.Text.Encoding.UTF8.GetString(message, 26, viewerGivenPasswordlength);

            return new ValidatePasswordMessage(isValidationAnswer, isValidPassword, uniqueId, viewerGivenPassword);
        }
    }
}
