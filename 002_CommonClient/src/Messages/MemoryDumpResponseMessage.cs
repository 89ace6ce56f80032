/*
 * Carries a non-blank text dump as UTF-8 after an 8-byte prefix. GetMessage takes every byte after
 * offset 8 rather than reading the count at offsets 6 and 7, so the dump size is bounded by Read's
 * 1 MiB frame limit rather than by 65535.
 */
using System;

using System.Text;

namespace Common.Client.Messages
{
    public class MemoryDumpResponseMessage : GenericMessage
    {
        public string Dump { get; private set; }

        public MemoryDumpResponseMessage(string dump)
        {
            // Blank dumps throw. GetMessage goes through this constructor, so a frame with nothing
            // but whitespace, or nothing at all, after offset 8 throws on decode.
            if (string.IsNullOrWhiteSpace(dump))
            {
                throw new ArgumentException("dump");
            }

            Dump = dump;
        }

        public override MessageType Type
        {
            get { return MessageType.MemoryDumpResponse; }
        }

        public override byte[] GetRawMessage()
        {
            var dumpBytes = Encoding.UTF8.GetBytes(Dump);
            var dumpLength = dumpBytes.Length;
            var length = 6 + 2 + dumpLength;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)Type;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Dump length, its low 16 bits: the receiver takes the length from the message length
            message[6] = (byte)(dumpLength / 256);
            message[7] = (byte)(dumpLength % 256);

            // Dump
            Buffer.BlockCopy(dumpBytes, 0, message, 8, dumpLength);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var dumpLength = message.Length - 8;
            var dump = Encoding.UTF8.GetString(message, 8, dumpLength);
            return new MemoryDumpResponseMessage(dump);
        }
    }
}
