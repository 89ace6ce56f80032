/*
 * Carries one session-switch reason between peers as a 7-byte frame and turns that reason into a
 * two-line text for the user. The reason travels as a single byte at offset 6. The int constructor
 * narrows its argument to a byte before casting to SessionSwitchReason, so encoding and decoding
 * stay symmetric for values 0–255. GetTextReason only reads Reason and has no effect on the wire
 * format.
 */
using System;

namespace Common.Client.Messages
{
	public class SharerSessionSwitchMessage : GenericMessage
	{
		/// <summary>
		/// Builds the text by joining a "what happened" line and a "please wait" line with
		/// Environment.NewLine, both taken from Lang.Translate under "V1". A reason not listed in
		/// the switch returns an empty string.
		/// </summary>
		public string GetTextReason()
		{
			var text = "";
			switch (Reason)
			{
				case SessionSwitchReason.SessionLogon:
					text = Lang.Translate("V1", "TheLastSharerHasLoggedOn") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheScreenIsSharedBack");
					break;
				case SessionSwitchReason.SessionLogoff:
					text = Lang.Translate("V1", "TheLastSharerHasLoggedOff") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.SessionLock:
					text = Lang.Translate("V1", "TheLastSharerHasLockedHisSession") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerUnlocksHisSession");
					break;
				case SessionSwitchReason.SessionUnlock:
					text = Lang.Translate("V1", "TheLastSharerHasUnlockedHisSession") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.RemoteConnect:
					text = Lang.Translate("V1", "TheLastSharerHasConnectedRemotely") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.RemoteDisconnect:
					text = Lang.Translate("V1", "TheLastSharerHasDisconnectedRemotely") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerLogsBack");
					break;
				case SessionSwitchReason.ConsoleConnect:
					text = Lang.Translate("V1", "TheLastSharerHasConnectedFromTheConsole") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilAScreenIsShared");
					break;
				case SessionSwitchReason.ConsoleDisconnect:
					text = Lang.Translate("V1", "TheLastSharerHasDisconnectedFromTheConsole") + Environment.NewLine + Lang.Translate("V1", "PleaseWaitUntilTheSharerLogsBack");
					break;
			}
			return text;
		}

		public SessionSwitchReason Reason { get; private set; }
		/// <summary>
		/// The cast through byte keeps only the low 8 bits, so 258 becomes 2, which matches what
		/// GetRawMessage can store in one byte.
		/// </summary>
		public SharerSessionSwitchMessage(int reason) => Reason = (SessionSwitchReason)((byte)reason);

		public override MessageType Type => MessageType.SharerSessionSwitch;
		public override byte[] GetRawMessage()
		{
			var messageLength = 7;
			var message = new byte[messageLength];
			message[1] = (byte)MessageType.SharerSessionSwitch;
			Buffer.BlockCopy(BitConverter.GetBytes(messageLength), 0, message, 2, 4);

			message[6] = (byte)Reason;
			return message;
		}

		public static GenericMessage GetMessage(byte[] message) => new SharerSessionSwitchMessage(message[6]);
	}
}
