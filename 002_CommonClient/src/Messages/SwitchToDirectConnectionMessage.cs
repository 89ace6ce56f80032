/*
 * Tells the peer whether to switch to a direct connection. The message is 7 bytes with one flag at
 * offset 6. On reading, only the byte value 1 counts as switch; any other value means stay.
 */
using System;

namespace Common.Client.Messages
{
    public class SwitchToDirectConnectionMessage : GenericMessage
    {
        public bool DoSwitch { get; private set; }

        public SwitchToDirectConnectionMessage(bool doSwitch)
        {
            DoSwitch = doSwitch;
        }

        public override MessageType Type => MessageType.SwitchToDirectConnection;

        public override byte[] GetRawMessage()
        {
            var length = 4 + 2 + 1;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.SwitchToDirectConnection;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            rawMessage[6] = DoSwitch ? (byte)1 : (byte)0;
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var switchToDirect = message[6] == 1;
            return new SwitchToDirectConnectionMessage(switchToDirect);
        }
    }
}
