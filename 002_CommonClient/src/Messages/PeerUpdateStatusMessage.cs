/*
 * Reports whether a given client is connected, in 23 bytes. The layout is the header, a flag at
 * byte 6 (1 for connected) and the client Guid at bytes 7–22.
 */
using System;

namespace Common.Client.Messages
{
    public class PeerUpdateStatusMessage : GenericMessage
    {
        public Guid ClientId { get; private set; }

        public bool IsConnected { get; private set; }

        public PeerUpdateStatusMessage(Guid clientId, bool isConnected)
        {
            ClientId = clientId;
            IsConnected = isConnected;
        }

        public override MessageType Type => MessageType.PeerUpdateStatus;

        public override byte[] GetRawMessage()
        {
            // 4 + 2 + 1 + 16 = 23.
            var length = 4 + 2 + 1 + ClientId.ToByteArray().Length;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.PeerUpdateStatus;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            rawMessage[6] = IsConnected ? (byte)1 : (byte)0;
            Buffer.BlockCopy(ClientId.ToByteArray(), 0, rawMessage, 7, ClientId.ToByteArray().Length);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var b = new byte[16];
            // Any byte other than 1 reads back as not connected.
            var isConnected = message[6] == 1;
            Buffer.BlockCopy(message, 7, b, 0, 16);
            var clientId = new Guid(b);
            return new PeerUpdateStatusMessage(clientId, isConnected);
        }
    }
}
