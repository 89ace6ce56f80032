/*
 * Asks for a monitor change and carries no payload. GetRawMessage emits only the 6-byte header,
 * and GetMessage returns a fresh instance without reading the bytes.
 */
using System;

namespace Common.Client.Messages
{
    public class ChangeMonitorMessage : GenericMessage
    {
        public ChangeMonitorMessage()
        {
        }
        
        public override MessageType Type => MessageType.ChangeMonitor;

        public override byte[] GetRawMessage()
        {
            // Header only, with no payload bytes.
            var messageLength = 6;
            var result = new byte[messageLength];
            result[1] = (byte) MessageType.ChangeMonitor;

            Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, result, 2, 4);

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new ChangeMonitorMessage();
        }
    }
}
