/*
 * Reports why a connection was refused. The reason enum travels as a single byte after the 6-byte
 * header, giving a 7-byte frame built by GetRawMessage and read back by GetMessage. GetTextReason
 * maps the reason to a user-facing text through Lang.Translate, and several reasons join a cause
 * line and an advice line with Environment.NewLine.
 */
using Common.Client.Helpers;

namespace Common.Client.Messages
{
    public class CannotConnectMessage : GenericMessage
    {
        /// <summary>
        /// The switch has no default branch, so any reason it does not list returns an empty string
        /// and callers must handle a blank message.
        /// </summary>
        public string GetTextReason()
        {
            string stringReason = "";
            switch (Reason)
            {
                case CannotConnectReason.SharerAlreadyExist:
                    stringReason = Lang.Translate("V1", "ASessionIsAlreadyBeingSharedInThisRoomPleaseCloseTheCurrentSharingClientToShareYourScreen");
                    break;
                case CannotConnectReason.TooManyConnectionFromDifferentAgent:
                    // The two agent-based limits both end with the PleaseWaitOrUpgradeYourLicense
                    // advice line. The two computer-based limits both end with
                    // PleaseCloseYourOtherExistingConnectionOrUpgradeYourLicense.
                    stringReason = Lang.Translate("V1", "TooManyConnectionFromDifferentAgent") + System.Environment.NewLine + Lang.Translate("V1", "PleaseWaitOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.TooManyConnectionFromDifferentComputerName:
                    stringReason = Lang.Translate("V1", "TooManyConnectionFromDifferentComputer") + System.Environment.NewLine + Lang.Translate("V1", "PleaseCloseYourOtherExistingConnectionOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.TooManyConnectionFromSameComputerName:
                    stringReason = Lang.Translate("V1", "TooManyConnectionFromTheSameComputer") + System.Environment.NewLine + Lang.Translate("V1", "PleaseCloseYourOtherExistingConnectionOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.InvalidLicense:
                    stringReason = Lang.Translate("V1", "LicenseIsInvalid");
                    break;
                case CannotConnectReason.TrialExpired:
                    // The translated text contains a %PRODUCT% placeholder, which is replaced here
                    // with Product.Name.
                    stringReason = Lang.Translate("V1", "TrialLicenseHasExpiredPleaseBuyAPermanentLicenseToContinueUsingThisProduct").Replace("%PRODUCT%", Product.Name);
                    break;
                case CannotConnectReason.UnauthenticatedSession:
                    stringReason = Lang.Translate("V1", "RemoteControlHasStartedFromAnUnauthenticatedAgentSession") + System.Environment.NewLine + Lang.Translate("V1", "PleaseLogInToYourAgentAccountToStartTheRemoteControl");
                    break;
                case CannotConnectReason.UnattendedComputerNotRegistered:
                    stringReason = Lang.Translate("V1", "UnattendedComputerHasnTBeenRegisteredYet");
                    break;
                case CannotConnectReason.UnattendedIdAlreadyExist:
                    // This text is a fixed English literal and is not looked up through
                    // Lang.Translate.
                    stringReason = "Unattended computer ID already exists.";
                    break;
                case CannotConnectReason.SharerIsNotConnected:
                    stringReason = Lang.Translate("V3", "NoActiveSharingSessionDetected");
                    break;                
                case CannotConnectReason.InvalidPassword:
                    stringReason = Lang.Translate("V3", "InvalidPassword");
                    break;
                case CannotConnectReason.UnattendedServiceNotStarted:
                    stringReason = Lang.Translate("V3", "UnattendedServiceNotStarted");
                    break;
                case CannotConnectReason.TooManyConnectionFromSameAgent:
                    // The cause key comes from the V3 table, while the advice line reuses the V1
                    // key.
                    stringReason = Lang.Translate("V3", "TooManyConnectionFromSameAgent") + System.Environment.NewLine + Lang.Translate("V1", "PleaseWaitOrUpgradeYourLicense");
                    break;
                case CannotConnectReason.UsernameAlreadyUsed:
                    stringReason = Lang.Translate("V3", "UsernameUSERNAMEIsAlreadyInUseInThisRoom");
                    break;
                case CannotConnectReason.UnAuthorizedViewer:
                    stringReason = Lang.Translate("V3", "UnAuthorizedViewer");
                    break;
                case CannotConnectReason.TwoFAConnectExpired:
                    stringReason = Lang.Translate("V3", "TwoFAConnectExpired");
                    break;                
            }

            return stringReason;
        }

        /// <summary>
        /// Has a private setter and is assigned only by the constructor.
        /// </summary>
        public CannotConnectReason Reason { get; private set; }

        public CannotConnectMessage(CannotConnectReason reason)
        {
            Reason = reason;
        }

        public override MessageType Type => MessageType.CannotConnect;

        public override byte[] GetRawMessage()
        {
            // The 6-byte header plus one reason byte.
            var messageLength = 7;
            var result = new byte[messageLength];
            result[1] = (byte) MessageType.CannotConnect;

            System.Buffer.BlockCopy(System.BitConverter.GetBytes(messageLength), 0, result, 2, 4);
            // The enum is cast to a byte, so only reason values from 0 to 255 round-trip
            // unchanged.
            result[6] = (byte) Reason;

            return result;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Reads only byte 6 and casts it back to the enum. A byte with no matching member
            // still yields a value, and GetTextReason turns that value into an empty string.
            return new CannotConnectMessage((CannotConnectReason) message[6]);
        }
    }
}
