/*
 * Carries a SHA-256 hash string as a P2PAck message: GetRawMessage writes a fixed 70-byte frame
 * (the 6-byte header plus 64 ASCII bytes), and GetMessage reads those 64 bytes back into a new
 * instance.
 */
using System;

namespace Common.Client.Messages
{
    public class AckMessage : GenericMessage
    {
        public string Sha256 { get; private set; }

        public AckMessage(string sha256)
        {
            Sha256 = sha256;
        }

        public override MessageType Type { get { return MessageType.P2PAck; } }

        public override byte[] GetRawMessage()
        {
            // Sha256 must hold at least 64 ASCII characters, such as a hex digest. Fewer make the
            // copy below throw, and any beyond 64 are dropped.
            byte[] sha256 = System.Text.Encoding.ASCII.GetBytes(Sha256);

            int length = 6 + 64;
            byte[] message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.P2PAck;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // SHA256
            Buffer.BlockCopy(sha256, 0, message, 6, 64);

            return message;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new AckMessage(System.Text.Encoding.ASCII.GetString(message, 6, 64));
        }
    }
}
