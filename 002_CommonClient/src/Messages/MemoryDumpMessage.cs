/*
 * Carries a non-blank API key string. GetRawMessage writes the 6-byte header, a two-byte
 * big-endian byte count and the UTF-8 key, and GetMessage decodes that many bytes and rebuilds the
 * message through the constructor.
 */
using System;

using System.Text;

namespace Common.Client.Messages
{
    public class MemoryDumpMessage : GenericMessage
    {
        public string ApiKey { get; private set; }

        public MemoryDumpMessage(string apiKey)
        {
            // Null, empty or whitespace keys throw ArgumentException. Because GetMessage also goes
            // through this constructor, a frame carrying a blank key throws on decode too.
            if(string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("apiKey");
            }

            ApiKey = apiKey;
        }

        public override MessageType Type
        {
            get { return MessageType.MemoryDump; }
        }

        public override byte[] GetRawMessage()
        {
            var apiKeyBytes = Encoding.UTF8.GetBytes(ApiKey);
            var apiKeyLength = apiKeyBytes.Length;
            var length = 6 + 2 + apiKeyLength;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.MemoryDump;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Api key length
            message[6] = (byte)(apiKeyLength / 256);
            // The key must fit in 65535 UTF-8 bytes for these two bytes to hold its count.
            message[7] = (byte)(apiKeyLength % 256);

            // Api key
            Buffer.BlockCopy(apiKeyBytes, 0, message, 8, apiKeyLength);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var apiKeyLength = (message[6] * 256) + message[7];
            var apiKey = Encoding.UTF8.GetString(message, 8, apiKeyLength);
            return new MemoryDumpMessage(apiKey);
        }
    }
}
