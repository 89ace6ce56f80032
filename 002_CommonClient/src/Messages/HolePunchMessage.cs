/*
 * Builds and parses a 22-byte hole-punch message made of the 6-byte header and one Guid at offsets
 * 6–21. The parameterless constructor draws a fresh Guid. The Guid-taking constructor keeps the
 * given value, and GetMessage uses it to restore the id it received.
 */
using System;

namespace Common.Client.Messages
{
    public class HolePunchMessage : GenericMessage
    {
        public Guid HolePunchId { get; private set; }

        public HolePunchMessage()
        {
            HolePunchId = Guid.NewGuid();
        }

        public HolePunchMessage(Guid guid)
        {
            HolePunchId = guid;
        }

        public override MessageType Type => MessageType.P2PHolePunch;

        public override byte[] GetRawMessage()
        {
            // 4 + 2 + 16 gives 22 bytes, the Guid's array being 16 bytes long.
            var length = 4 + 2 + HolePunchId.ToByteArray().Length;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.P2PHolePunch;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            Buffer.BlockCopy(HolePunchId.ToByteArray(), 0, rawMessage, 6, 16);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var b = new byte[16];
            // The id is read from offset 6 regardless of the length field in bytes 2–5.
            Buffer.BlockCopy(message, 6, b, 0, 16);
            var holePunchId = new Guid(b);
            return new HolePunchMessage(holePunchId);
        }
    }
}
