/*
 * Tells viewers the sharer has left. The message is 7 bytes, with one flag at byte 6 saying
 * whether the sharer will reconnect. GetText builds a two-line translated notice through
 * Lang.Translate, and the notice is the same whatever the flag says.
 */
using System;

namespace Common.Client.Messages
{
    public class SharerHasLeftMessage : GenericMessage
    {
        public bool WillReconnect { get; private set; }

        public string GetText()
        {
            // The two translated lines are joined by Environment.NewLine.
            var txt = Lang.Translate("V1", "TheLastSharerHasLeftTheRoom") + Environment.NewLine;

            txt += Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");

            return txt;
        }

        public SharerHasLeftMessage(bool willReconnect)
        {
            WillReconnect = willReconnect;
        }

        public override MessageType Type => MessageType.SharerHasLeft;

        public override byte[] GetRawMessage()
        {
            var length = 4 + 2 + 1;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.SharerHasLeft;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            rawMessage[6] = WillReconnect ? (byte)1 : (byte)0;
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Only the byte value 1 reads as will-reconnect.
            var willReconnect = message[6] == 1;
            return new SharerHasLeftMessage(willReconnect);
        }
    }
}
