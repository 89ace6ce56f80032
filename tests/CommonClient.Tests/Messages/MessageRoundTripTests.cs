/*
 * Round-trips every concrete GenericMessage subclass through its raw byte form. Relay messages are
 * parsed with GenericMessage.TryParse, and direct peer messages with TryParseDirectMessage. For
 * each one, the type and length read from the raw bytes must match, and the parsed message must
 * re-serialize to identical bytes. A reflection check then fails if any non-abstract subclass in
 * the messages assembly has no sample in the two lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Common.Client;
using Common.Client.Messages;
using Common.Client.Models;
using Xunit;

namespace CommonClient.Tests.Messages
{
    public class MessageRoundTripTests
    {
        /// <summary>
        /// A fixed id and UTC time keep the samples repeatable. The shared id ties related samples
        /// together, such as a chat message and its translation.
        /// </summary>
        private static readonly Guid Id = Guid.Parse("0f8fad5b-d9cb-469f-a165-70867728950e");
        private static readonly DateTime When = new DateTime(2026, 12, 13, 10, 30, 0, DateTimeKind.Utc);

        /// <summary>
        /// One sample per relay message class, with non-default values so that a field dropped or
        /// misread changes the bytes. Accented text checks string encoding, and the 70000-sized
        /// values exceed 65535.
        /// </summary>
        private static IEnumerable<GenericMessage> RelayMessages() => new GenericMessage[]
        {
            new SharerConnectionMessage("room-1", "Alice", 7, true, "alice", "fp", 3, "French"),
            new ViewerConnectionMessage("room-1", "Bob", 8, "machine", "PC-1", "secret", 1, "German"),
            new KeyboardInputMessage(65, true, false, true, false, 0, true, "a", OperatingSystemName.MacOs),
            new MouseInputMessage(2, 0.25f, 0.75f),
            new ScreenFrameMessage(3, 11, true, 10, When, new byte[] { 1, 2, 3 }, false),
            new ScreenFrameRequestMessage(42),
            new ChatMessage("Alice", "héllo", Id, When),
            new TranslatedChatMessage(Id, "French", "bonjour"),
            new ChatTranslationStatusChangedMessage(true),
            new ChatTypingMessage("Bob"),
            new GetRoomUsernamesMessage(GetRoomUsernamesReason.UpdateRoomUserList, new List<string> { "Alice", "Bob" }),
            new SharerMouseMessage(CursorType.Hand, 0.5f, 0.1f),
            new SharerInfoMessage(SharerInfoMessageType.Response, Id, "[Section]\nKey=Value", true, OperatingSystemName.Android),
            new CannotConnectMessage(CannotConnectReason.InvalidPassword),
            new UploadMessage(UploadAction.Send, 5, 70000, "report.txt", true),
            new UploadFileMessage(5, 1, new byte[] { 9, 8, 7 }, 3),
            new SharerHasLeftMessage(true),
            new SharerSessionSwitchMessage((int)SessionSwitchReason.SessionLock),
            new ChangeMonitorMessage(),
            new NoViewerLeftRelayMessage(),
            new SendCommandMessage(CommandName.KeyCombination, WindowsKeys.Windows, "é"),
            new CannotCaptureSessionMessage(),
            new LicenseIsTrialMessage(12),
            new VideoQualityMessage(VideoQualityMessage.VideoQuality.Medium),
            new ValidatePasswordMessage(true, true, Id, "pwd"),
            new RerunAsAdminMessage("admin", "pass", Id, true, RerunAsAdminMessage.Statuses.Success),
            new UnattendedCloseSharerMessage(),
            new UnattendedIncomingSessionMessage(),
            new UnattendedInitializationMessage("unattended", "PC-1", "fp"),
            new UnattendedCommandEventMessage(Id.ToString(), "client", TextType.Output, "done", "/tmp", 4),
            new UnattendedKeepAliveMessage(),
            new MemoryDumpMessage("api-key"),
            new MemoryDumpResponseMessage(new string('d', 70000)),
            new RelayIsUpdatingMessage(),
            new PeerInfoMessage(IPAddress.Parse("203.0.113.5"), 4000, IPAddress.Parse("10.0.0.2"), 4001, new string('a', 64), Id),
            new PeerUpdateStatusMessage(Id, true),
            new SwitchToDirectConnectionMessage(true),
            new ForceNextKeyFrameMessage(),
            new StartSystemHelperMessage(true, true, "s", 2, "room", Id, 9000),
            new CaptureInitializationMessage(1, 2, 3),
            new ChangeCaptureStateMessage(true),
            new SystemHelperAuthenticationMessage("secret"),
            new SystemHelperConnectedStateMessage(true),
            new ClipboardFragmentMessage(Id, 2, ClipboardContentType.Text, 3, 0, 1, 3, new byte[] { 1, 2, 3 }) { RequestId = Guid.NewGuid() },
            new UpdateClipboardMessage(When, Id, Guid.NewGuid()),
            new AskForClipboardMessage(Guid.NewGuid(), Guid.NewGuid(), Id),
            new CancelClipboardRequestMessage(Id),
            new ShortTextClipboardMessage(Id, "copied"),
            new ViewerCustomizationIdMessage(Id),
            new CustomizationInfoMessage("{\"Name\":\"Brand\"}"),
        };

        /// <summary>
        /// Messages for the direct peer link, which has its own parser. ScreenFrameMessage appears
        /// in both lists, so it must parse either way.
        /// </summary>
        private static IEnumerable<GenericMessage> DirectMessages() => new GenericMessage[]
        {
            new AckMessage(new string('f', 64)),
            new HolePunchMessage(),
            new KeepAliveMessage(),
            new ScreenFrameMessage(2, 1, false, 0, When, new byte[] { 4, 5 }, true),
            new FragmentMessage(new string('e', 64), 10, 0, 1, new byte[] { 1, 2 }, 2),
            new EncryptedMessage(new ChatMessage("Alice", "hi")),
            new WillDisconnectMessage(),
        };

        [Fact]
        public void EveryMessageComesBackEqualFromItsRawBytes()
        {
            foreach (var message in RelayMessages())
            {
                // The buffer's full length is passed, so the single message must fill it exactly.
                AssertRoundTrip(message, raw => GenericMessage.TryParse(raw, null, raw.Length, out var parsed) ? parsed : null);
            }

            foreach (var message in DirectMessages())
            {
                AssertRoundTrip(message, raw => GenericMessage.TryParseDirectMessage(raw, out var parsed) ? parsed : null);
            }

            var covered = RelayMessages().Concat(DirectMessages()).Select(m => m.GetType()).ToHashSet();
            var messageClasses = typeof(GenericMessage).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(GenericMessage)) && !t.IsAbstract);
            Assert.All(messageClasses, t => Assert.Contains(t, covered));
        }

        private static void AssertRoundTrip(GenericMessage message, Func<byte[], GenericMessage> parse)
        {
            var raw = message.GetRawMessage();
            // The class name is the assertion message, so a failure shows which message has an
            // undefined type.
            Assert.True(Enum.IsDefined(typeof(MessageType), GenericMessage.ParseMessageType(raw)), message.GetType().Name);
            Assert.Equal(message.Type, GenericMessage.ParseMessageType(raw));
            // The length stored in the raw bytes covers the whole message, header included.
            Assert.Equal(raw.Length, GenericMessage.ParseMessageLength(raw));

            var parsed = parse(raw);
            Assert.NotNull(parsed);
            Assert.Equal(message.GetType(), parsed.GetType());
            // Comparing the re-serialized bytes checks every field at once without relying on
            // Equals.
            Assert.Equal(raw, parsed.GetRawMessage());
        }
    }
}
