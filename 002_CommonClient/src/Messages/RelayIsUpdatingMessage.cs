using System;

namespace Common.Client.Messages
{
    /// <summary>
    /// Message sent from the relay server to clients to warn them the relay will disconnect soon for update
    /// (but the clients can still keep their connections to the relay, as their data will be recovered when the relay will be started up again)
    /// </summary>
    public class RelayIsUpdatingMessage : GenericMessage
    {
        public RelayIsUpdatingMessage() { }

        public override MessageType Type => MessageType.RelayIsUpdating;

        public override byte[] GetRawMessage()
        {
            // Header only: six bytes whose length field reads 6.
            var length = 4 + 2;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.RelayIsUpdating;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // The payload is ignored; any message of this type yields a new instance.
            return new RelayIsUpdatingMessage();
        }
    }
}
