/*
 * Signals that the sharer's desktop can't be captured. The frame is only the 6-byte header, so
 * GetMessage ignores its input, and GetText builds the user-facing explanation locally from
 * translated strings.
 */
using Common.Client.Helpers;

namespace Common.Client.Messages
{
    public class CannotCaptureSessionMessage : GenericMessage
    {
        public string GetText()
        {
            // Two translated lines come first, then a blank line before the alternative, all
            // joined with Environment.NewLine.
            return (Lang.Translate("V1", "TheSharerSCurrentDesktopCannotBeCapturedAtTheMoment") + System.Environment.NewLine +
                   Lang.Translate("V1", "PleaseWaitUntilTheSharerComesBackToTheLastDesktopDisplayed") +
                   System.Environment.NewLine + System.Environment.NewLine + 
                   Lang.Translate("V3", "CaptureUACAlternative"));
        }

        public override MessageType Type => MessageType.CannotCaptureSession;

        public override byte[] GetRawMessage()
        {
            var messageLength = 6;
            var result = new byte[messageLength];
            result[1] = (byte)MessageType.CannotCaptureSession;

            System.Buffer.BlockCopy(System.BitConverter.GetBytes(messageLength), 0, result, 2, 4);

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            return new CannotCaptureSessionMessage();
        }
    }
}
