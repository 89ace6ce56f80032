/*
 * Base of the wire message set and home of the framing logic. Every frame starts with a 6-byte
 * common header: two type bytes, then a four-byte length that counts the whole frame including the
 * header. Read pulls one frame from an SslStream, TryParse or TryParseDirectMessage picks the
 * subclass decoder from the type bytes, and subclasses turn themselves back into bytes with
 * GetRawMessage. SplitMessage cuts a serialized message into FragmentMessage pieces that each
 * carry a hash of the whole.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using Common.Client.Helpers;
using System.Threading;
using System.Net.Security;

namespace Common.Client.Messages
{
    public abstract class GenericMessage
    {
        /// <summary>
        /// Size of the two type bytes plus the four length bytes that open every frame.
        /// </summary>
        public const int CommonHeaderLength = 6;
        public const int MaxBufferLength = 65536;

        /// <summary>
        /// Logging callback shape used by Read, which falls back to Console.WriteLine when none is
        /// given.
        /// </summary>
        public delegate void MessageLogger(string content, object[] args = null);

        public abstract MessageType Type { get; }

        /// <summary>
        /// Must return the whole frame, header included, with the length field equal to the array
        /// length. Decoders and Read locate fields by absolute offset and by that length.
        /// </summary>
        public abstract byte[] GetRawMessage();

        public static MessageType ParseMessageType(byte[] message)
        {
            // Reads the type as a big-endian 16-bit value (byte 0 times 256 plus byte 1). With
            // byte 0 at 0, as every encoder here writes it, byte 1 alone is the type; for example,
            // 0x00 0x05 gives type 5.
            return (MessageType)(message[0] * 256 + message[1]);
        }

        public static int ParseMessageLength(byte[] message)
        {
            // Unlike the type, the length is read with BitConverter in the machine's byte order,
            // matching how encoders write it with BitConverter.GetBytes.
            return BitConverter.ToInt32(message, 2);
        }

        /// <summary>
        /// Decoder for frames exchanged directly between peers. It accepts a narrower set of types
        /// than TryParse, including Fragment and Encrypted, which TryParse does not handle. Returns
        /// false after logging any other type, and also when a decoder returns null; a decoder that
        /// throws passes the exception up.
        /// </summary>
        public static bool TryParseDirectMessage(byte[] message, out GenericMessage receivedMessage)
        {
            receivedMessage = null;

            var messageType = ParseMessageType(message);
            switch (messageType)
            {
                case MessageType.P2PAck:
                    receivedMessage = AckMessage.GetMessage(message);
                    break;

                case MessageType.P2PHolePunch:
                    receivedMessage = HolePunchMessage.GetMessage(message);
                    break;

                case MessageType.P2PKeepAlive:
                    receivedMessage = KeepAliveMessage.GetMessage(message);
                    break;

                case MessageType.ScreenFrame:
                    receivedMessage = ScreenFrameMessage.GetMessage(message);
                    break;

                case MessageType.Fragment:
                    receivedMessage = FragmentMessage.GetMessage(message);
                    break;

                case MessageType.Encrypted:
                    receivedMessage = EncryptedMessage.GetMessage(message);
                    break;

                case MessageType.P2PWillDisconnect:
                    receivedMessage = WillDisconnectMessage.GetMessage(message);
                    break;

                default:
                    Console.WriteLine("Received unknown direct message type: " + messageType);
                    break;
            }

            return receivedMessage != null;
        }

        /// <summary>
        /// Decoder for frames read by Read from the stream. sslStream and bytesRead are handed only
        /// to the UploadFile decoder, and every other case decodes from the byte array alone.
        /// Unknown types are logged and yield false.
        /// </summary>
        public static bool TryParse(byte[] message, SslStream sslStream, int bytesRead, out GenericMessage receivedMessage)
        {
            receivedMessage = null;

            var messageType = ParseMessageType(message);
            switch (messageType)
            {
                case MessageType.SharerConnection:
                    receivedMessage = SharerConnectionMessage.GetMessage(message);
                    break;

                case MessageType.ViewerConnection:
                    receivedMessage = ViewerConnectionMessage.GetMessage(message);
                    break;

                case MessageType.KeyboardInput:
                    receivedMessage = KeyboardInputMessage.GetMessage(message);
                    break;

                case MessageType.MouseInput:
                    receivedMessage = MouseInputMessage.GetMessage(message);
                    break;

                // ScreenFrame is the one type this switch shares with TryParseDirectMessage.
                case MessageType.ScreenFrame:
                    receivedMessage = ScreenFrameMessage.GetMessage(message);
                    break;

                case MessageType.ScreenFrameRequest:
                    receivedMessage = ScreenFrameRequestMessage.GetMessage(message);
                    break;

                case MessageType.Chat:
                    receivedMessage = ChatMessage.GetMessage(message);
                    break;

                case MessageType.TranslatedChat:
                    receivedMessage = TranslatedChatMessage.GetMessage(message);
                    break;

                case MessageType.ChatTranslationStatusChanged:
                    receivedMessage = ChatTranslationStatusChangedMessage.GetMessage(message);
                    break;

                case MessageType.ChatTyping:
                    receivedMessage = ChatTypingMessage.GetMessage(message);
                    break;

                case MessageType.GetRoomUsernames:
                    receivedMessage = GetRoomUsernamesMessage.GetMessage(message);
                    break;

                case MessageType.SharerMouse:
                    receivedMessage = SharerMouseMessage.GetMessage(message);
                    break;

                case MessageType.SharerInfo:
                    receivedMessage = SharerInfoMessage.GetMessage(message);
                    break;

                case MessageType.CannotConnect:
                    receivedMessage = CannotConnectMessage.GetMessage(message);
                    break;

                case MessageType.UploadCommand:
                    receivedMessage = UploadMessage.GetMessage(message);
                    break;

                case MessageType.UploadFile:
                    receivedMessage = UploadFileMessage.GetMessage(message, sslStream, bytesRead);
                    break;

                case MessageType.SharerHasLeft:
                    receivedMessage = SharerHasLeftMessage.GetMessage(message);
                    break;

                case MessageType.SharerSessionSwitch:
                    receivedMessage = SharerSessionSwitchMessage.GetMessage(message);
                    break;

                case MessageType.ChangeMonitor:
                    receivedMessage = ChangeMonitorMessage.GetMessage(message);
                    break;

                case MessageType.NoViewerLeft:
                    receivedMessage = NoViewerLeftRelayMessage.GetMessage(message);
                    break;

                case MessageType.SendCommand:
                    receivedMessage = SendCommandMessage.GetMessage(message);
                    break;

                case MessageType.CannotCaptureSession:
                    receivedMessage = CannotCaptureSessionMessage.GetMessage(message);
                    break;

                case MessageType.LicenseIsTrial:
                    receivedMessage = LicenseIsTrialMessage.GetMessage(message);
                    break;

                case MessageType.VideoQuality:
                    receivedMessage = VideoQualityMessage.GetMessage(message);
                    break;

                case MessageType.ValidatePassword:
                    receivedMessage = ValidatePasswordMessage.GetMessage(message);
                    break;

                case MessageType.RerunAsAdmin:
                    receivedMessage = RerunAsAdminMessage.GetMessage(message);
                    break;

                case MessageType.UnattendedCloseSharer:
                    receivedMessage = UnattendedCloseSharerMessage.GetMessage(message);
                    break;

                case MessageType.UnattendedIncomingSession:
                    receivedMessage = UnattendedIncomingSessionMessage.GetMessage(message);
                    break;

                case MessageType.UnattendedCommandEvent:
                    receivedMessage = UnattendedCommandEventMessage.GetMessage(message);
                    break;

                case MessageType.MemoryDump:
                    receivedMessage = MemoryDumpMessage.GetMessage(message);
                    break;

                case MessageType.MemoryDumpResponse:
                    receivedMessage = MemoryDumpResponseMessage.GetMessage(message);
                    break;

                case MessageType.RelayIsUpdating:
                    receivedMessage = RelayIsUpdatingMessage.GetMessage(message);
                    break;

                case MessageType.PeerInfo:
                    receivedMessage = PeerInfoMessage.GetMessage(message);
                    break;

                case MessageType.PeerUpdateStatus:
                    receivedMessage = PeerUpdateStatusMessage.GetMessage(message);
                    break;

                case MessageType.SwitchToDirectConnection:
                    receivedMessage = SwitchToDirectConnectionMessage.GetMessage(message);
                    break;

                case MessageType.ForceNextKeyFrameMessage:
                    receivedMessage = ForceNextKeyFrameMessage.GetMessage(message);
                    break;

                case MessageType.StartSystemHelper:
                    receivedMessage = StartSystemHelperMessage.GetMessage(message);
                    break;
                case MessageType.CaptureInitializationMessage:
                    receivedMessage = CaptureInitializationMessage.GetMessage(message);
                    break;

                case MessageType.ChangeCaptureState:
                    receivedMessage = ChangeCaptureStateMessage.GetMessage(message);
                    break;

                case MessageType.SystemHelperAuthentication:
                    receivedMessage = SystemHelperAuthenticationMessage.GetMessage(message);
                    break;
                case MessageType.SystemHelperConnectedState:
                    receivedMessage = SystemHelperConnectedStateMessage.GetMessage(message);
                    break;
                case MessageType.ClipboardFragment:
                    receivedMessage = ClipboardFragmentMessage.GetMessage(message);
                    break;
                case MessageType.UpdateClipboard:
                    receivedMessage = UpdateClipboardMessage.GetMessage(message);
                    break;
                case MessageType.AskForClipboard:
                    receivedMessage = AskForClipboardMessage.GetMessage(message);
                    break;
                case MessageType.CancelClipboardRequest:
                    receivedMessage = CancelClipboardRequestMessage.GetMessage(message);
                    break;
                case MessageType.ShortTextClipboard:
                    receivedMessage = ShortTextClipboardMessage.GetMessage(message);
                    break;
                case MessageType.ViewerCustomizationId:
                    receivedMessage = ViewerCustomizationIdMessage.GetMessage(message);
                    break;
                case MessageType.CustomizationInfo:
                    receivedMessage = CustomizationInfoMessage.GetMessage(message);
                    break;
                case MessageType.UnattendedKeepAlive:
                    receivedMessage = UnattendedKeepAliveMessage.GetMessage(message);
                    break;
                case MessageType.UnattendedInitialization:
                    receivedMessage = UnattendedInitializationMessage.GetMessage(message);
                    break;

                default:
                    Console.WriteLine("Received unknown message type: " + messageType);
                    break;
            }

            return receivedMessage != null;
        }

        /// <summary>
        /// Reads exactly one frame, and the caller must treat bytesRead as the success signal. It
        /// equals the frame length on success. It is below 6 when the header could not be read, in
        /// which case the partial header is returned. It is set to 0 when the body ended early.
        /// Malformed headers throw instead.
        /// </summary>
        public static byte[] Read(SslStream sslStream, out int bytesRead, MessageLogger Log)
        {
            // A null logger falls back to the console, so the error paths below can log.
            if(Log == null)
            {
                Log = Console.WriteLine;
            }

            // Captured once so every log line from this read is tagged with the reading thread.
            var managedThreadId = Thread.CurrentThread.ManagedThreadId;

            bytesRead = 0;

            // Get the common header
            var commonHeader = new byte[CommonHeaderLength];
            // With throwOnEndOfStream false, ReadAtLeast returns fewer than 6 bytes instead of
            // throwing when the stream ends, for instance 0 on a closed connection.
            bytesRead = sslStream.ReadAtLeast(commonHeader, CommonHeaderLength, false); // opcode + length

            if (bytesRead != CommonHeaderLength)
            {
                Log.Invoke($"[{managedThreadId}] Error - number of bytes read ({bytesRead}) is different than the common header length");
                // Returns the partly filled header; bytesRead below 6 tells the caller the read
                // failed.
                return commonHeader;
            }

            var messageType = ParseMessageType(commonHeader);
            // An undefined type throws, and the exception text carries the hex of the header plus
            // whatever follows, 100 bytes in all, as built below.
            if (!Enum.IsDefined(typeof(MessageType), messageType))
            {
                //Received unknown message, for now throw an exception

                //remark: not sure it is usefull to attempt to read unknown messages like this,
                //but it will display the messageType in case we are getting a messageType that we don't handle

                var bytesHex = new byte[100];
                Buffer.BlockCopy(commonHeader, 0, bytesHex, 0, bytesRead);
                // A single Read call that may return fewer than the 94 bytes asked for; positions
                // it does not fill stay zero in the dump.
                bytesRead += sslStream.Read(bytesHex, bytesRead, (100- bytesRead));
                string hexValues = BitConverter.ToString(bytesHex).Replace("-", "");

                throw new Exception("UNKNOWN MESSAGE TYPE - START OF MESSAGE: " + hexValues);
            }

            string messageTypeString = Enum.GetName(typeof(MessageType), messageType);
            var messageLength = ParseMessageLength(commonHeader);
            // Rejects declared lengths above 1 MiB (1048576) before allocating. It also rejects
            // lengths below 6, since the length counts the header itself; for example, a length of
            // 4 throws.
            if (messageLength > 1048576)
                throw new Exception("Security - will not handle messages of more than 1MB");
            if (messageLength < CommonHeaderLength)
                throw new Exception("Invalid message length: " + messageLength);

            var message = new byte[messageLength];
            // Copies the 6 header bytes already read, so the returned array is the whole frame, as
            // decoders expect offsets from the frame start.
            Buffer.BlockCopy(commonHeader, 0, message, 0, bytesRead);

            // Starts nonzero so the loop is entered, and a Read returning 0 at end of stream stops
            // it. For a 6-byte frame the loop is skipped entirely.
            int bytes = 1;
            while (bytesRead < messageLength && bytes > 0)
            {
                // Each Read may return less than asked, with bytesRead tracking the offset; for
                // example, a 10000-byte frame might arrive as 6 + 4096 + 5898.
                bytes = sslStream.Read(message, bytesRead, messageLength - bytesRead);
                bytesRead += bytes;
            }

            if (bytesRead < messageLength && bytes <= 0)
            {
                Log.Invoke($"{DateTime.Now} [{managedThreadId}] Receiving bad or incomplete {messageTypeString} message ({bytesRead}/{messageLength} bytes) - ending connection");

                // Zeroing bytesRead is the only failure signal here, because the partly filled
                // array is still returned.
                bytesRead = 0;
            }

            return message;
        }

        /// <summary>
        /// Splits this message's serialized bytes into FragmentMessage pieces of at most
        /// FragmentMessage.MaxDataLength bytes. Each piece carries the SHA-256 of the whole
        /// serialization, the total length, its index and the fragment count.
        /// </summary>
        public List<GenericMessage> SplitMessage()
        {
            var rawMessage = GetRawMessage();
            // Rounded-up count: a raw length of 2.5 times MaxDataLength gives 3 fragments. Since
            // every frame has at least the 6-byte header, the count is at least 1.
            var nbOfFragments = (int)Math.Ceiling((double)rawMessage.Length / FragmentMessage.MaxDataLength);
            var fragments = new List<GenericMessage>(nbOfFragments);
            var sha256 = SecretHelper.ComputeSha256Hash(rawMessage);
            var length = 0;

            for (int i = 0; i < nbOfFragments; i++)
            {
                // Bytes still to send. Every fragment but the last takes a full MaxDataLength, so
                // in the 2.5-times example the sizes are full, full, then half.
                var lim = rawMessage.Length - length;
                var addedLength = lim < FragmentMessage.MaxDataLength ? lim : FragmentMessage.MaxDataLength;
                var fragmentData = new byte[addedLength];
                Buffer.BlockCopy(rawMessage, length, fragmentData, 0, addedLength);
                var fragment = new FragmentMessage(sha256, rawMessage.Length, i, nbOfFragments, fragmentData, addedLength);
                fragments.Add(fragment);

                // length is the offset into rawMessage where the next fragment begins.
                length += addedLength;
            }

            return fragments;
        }
    }
}
