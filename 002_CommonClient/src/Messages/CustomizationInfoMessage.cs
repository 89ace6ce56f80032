/*
 * Sends a UTF-8 string as a CustomizationInfo message. GetRawMessage writes a 6-byte header, a
 * two-byte big-endian byte count and the text, and GetMessage reads the count to decode exactly
 * that many bytes.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class CustomizationInfoMessage : GenericMessage
    {
        public static int MaxCustomizationLength = 65530;

        public string SerializedInfo { get; private set; }

        public CustomizationInfoMessage(string serializedInfo)
        {
            SerializedInfo = serializedInfo;
        }

        public override MessageType Type => MessageType.CustomizationInfo;

        public override byte[] GetRawMessage()
        {
            var infoBytes = Encoding.UTF8.GetBytes(SerializedInfo);
            var infoLength = infoBytes.Length;
            var length = 6 + 2 + infoLength;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.CustomizationInfo;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Message length
            message[6] = (byte)(infoLength / 256);
            // Big-endian count: 300 bytes gives 1 then 44 (1*256+44). The count is of UTF-8 bytes,
            // not characters, so it tops out at 65535.
            message[7] = (byte)(infoLength % 256);

            // message
            Buffer.BlockCopy(infoBytes, 0, message, 8, infoLength);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // A count larger than the bytes present after offset 8 makes GetString throw.
            var infoLength = (message[6] * 256) + message[7];
            var info = Encoding.UTF8.GetString(message, 8, infoLength);
            return new CustomizationInfoMessage(info);
        }
    }
}
