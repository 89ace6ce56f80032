/*
 * Builds and parses a 22-byte keep-alive message: the 6-byte header followed by one Guid at
 * offsets 6–21. A new instance gets a fresh random Guid. GetMessage instead rebuilds the sender's
 * Guid from the received bytes through the Guid-taking constructor.
 */
using System;

namespace Common.Client.Messages
{
    public class KeepAliveMessage : GenericMessage
    {
        public Guid KeepAliveId { get; private set; }

        public KeepAliveMessage()
        {
            KeepAliveId = Guid.NewGuid();
        }

        public KeepAliveMessage(Guid guid)
        {
            KeepAliveId = guid;
        }

        public override MessageType Type => MessageType.P2PKeepAlive;

        public override byte[] GetRawMessage()
        {
            // 6 header bytes plus the 16-byte Guid gives 22.
            var length = 4 + 2 + KeepAliveId.ToByteArray().Length;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.P2PKeepAlive;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            Buffer.BlockCopy(KeepAliveId.ToByteArray(), 0, rawMessage, 6, 16);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var b = new byte[16];
            Buffer.BlockCopy(message, 6, b, 0, 16);
            var keepAliveId = new Guid(b);
            return new KeepAliveMessage(keepAliveId);
        }
    }
}
