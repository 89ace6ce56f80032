/*
 * Carries sharer information text meant for one viewer. The layout is a subtype byte at 6, a
 * helper-connected flag at 7, the UTF-8 text length as two big-endian bytes at 8–9, the viewer
 * Guid at 10–25, the text from 26, and one operating-system byte right after the text. GetMessage
 * reads the same offsets, so the operating-system byte's position depends on the decoded text
 * length.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class SharerInfoMessage : GenericMessage
    {
        public SharerInfoMessageType SharerInfoMessageType { get; private set; }
        public Guid ViewerClientId { get; private set; }
        public string SharerInfo { get; private set; }
        public bool IsSystemHelperConnected { get; private set; }
        public OperatingSystemName OperatingSystem { get; private set; }

        /// <summary>
        /// The operating system defaults to Windows and the helper flag to false when not given.
        /// </summary>
        public SharerInfoMessage(SharerInfoMessageType sharerInfoMessageType, Guid viewerClientId, string sharerInfo, bool isSystemHelperConnected = false, OperatingSystemName operatingSystem = OperatingSystemName.Windows)
        {
            SharerInfoMessageType = sharerInfoMessageType;
            SharerInfo = sharerInfo;
            ViewerClientId = viewerClientId;
            IsSystemHelperConnected = isSystemHelperConnected;
            OperatingSystem = operatingSystem;
        }

        public override MessageType Type => MessageType.SharerInfo;

        public override byte[] GetRawMessage()
        {
            var infoBytes = Encoding.UTF8.GetBytes(SharerInfo);
            // 27 fixed bytes plus the text. A 10-byte text gives 37 bytes, with the
            // operating-system byte at index 36.
            var rawMessageLength = 4 + 2 + 1 + 1 + infoBytes.Length + 1 + 2 + ViewerClientId.ToByteArray().Length;
            var rawMessage = new byte[rawMessageLength];
            rawMessage[1] = (byte)MessageType.SharerInfo;
            Buffer.BlockCopy(BitConverter.GetBytes(rawMessageLength), 0, rawMessage, 2, 4);
            rawMessage[6] = (byte)SharerInfoMessageType;
            rawMessage[6 + 1] = (byte)(IsSystemHelperConnected ? 1 : 0);
            // The text length is split into a high and a low byte, so texts up to 65535 bytes fit.
            rawMessage[6 + 1 + 1] = (byte)(infoBytes.Length / 256);
            rawMessage[6 + 1 + 1 + 1] = (byte)(infoBytes.Length % 256);
            Buffer.BlockCopy(ViewerClientId.ToByteArray(), 0, rawMessage, 6 + 1 + 1 + 1 + 1, ViewerClientId.ToByteArray().Length);
            Buffer.BlockCopy(infoBytes, 0, rawMessage, 6 + 1 + 1 + 1 + 1 + ViewerClientId.ToByteArray().Length, infoBytes.Length);
            rawMessage[6 + 1 + 1 + 1 + 1 + ViewerClientId.ToByteArray().Length + infoBytes.Length] = (byte)OperatingSystem;
            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var sharerInfoMessageType = message[6];
            var viewerClientIdBytes = new byte[16];
            Buffer.BlockCopy(message, 6 + 1 + 1 + 1 + 1, viewerClientIdBytes, 0, 16);
            var viewerClientId = new Guid(viewerClientIdBytes);
            var isHelperWindowsConnected = message[6 + 1] == 1;
            var infoLength = message[6 + 1 + 1] * 256 + message[6 + 1 + 1 + 1];
            // The text starts at 26, just past the 16-byte viewer Guid.
            var sharerInfo = Encoding.UTF8.GetString(message, 6 + 1 + 1 + 1 + 1 + 16, infoLength);
            // Reads the byte at 26 + infoLength, which is the last byte of a message built by
            // GetRawMessage.
            var operatingSystem = (OperatingSystemName)message[6 + 1 + 1 + 1 + 1 + 16 + infoLength];
            return new SharerInfoMessage((SharerInfoMessageType)sharerInfoMessageType, viewerClientId, sharerInfo, isHelperWindowsConnected, operatingSystem);
        }
    }
}
