/*
 * Checks the relay conversation end to end with TestHost clients against the shared relay stub,
 * and in the last test against a private one. A sharer opens a random room with a password;
 * viewers with the same password join, and one with a wrong password is turned away without ever
 * showing up in the room. The tests pass chat, input and screen frames both ways, then check
 * leaving, reconnection after the relay drops connections, and the keep-alive watchdog. Every
 * check polls for a chat line, status line or stored message with a timeout.
 */
using System.Linq;
using Common.Client.Messages;
using Common.Client.Models;
using RemoteSupport.Stubs;
using Xunit;
using Role = Common.Client.Models.ConnectionInfo.ConnectionRole;

namespace CommonClient.Tests.Session
{
    [Collection("servers")]
    public class RelaySessionTests
    {
        private readonly Servers servers;

        public RelaySessionTests(Servers servers)
        {
            this.servers = servers;
        }

        [Fact]
        public void SharerAndViewerTalkThroughTheRelay()
        {
            var room = TestHost.NewRoom();
            using var sharer = TestHost.Connect(Role.Sharer, servers.Relay.Port, room, "Sharer", "abcd");
            sharer.WaitForChat("Connected to the relay server");

            using var intruder = TestHost.Connect(Role.Viewer, servers.Relay.Port, room, "Intruder", "wrong");
            // The refusal comes from the sharer's TestHost, which compares the given password with
            // its own when the relay asks.
            Assert.Equal(CannotConnectReason.InvalidPassword, intruder.WaitFor<CannotConnectMessage>().Reason);
            intruder.WaitForStatus("Invalid password.");

            using var viewer = TestHost.Connect(Role.Viewer, servers.Relay.Port, room, "Viewer", "abcd");
            sharer.WaitForChat("Viewer has joined the room");
            // Names are listed in the order the two joined.
            Assert.Equal(new[] { "Sharer", "Viewer" }, viewer.WaitFor<GetRoomUsernamesMessage>().RoomUsernames);
            // The refused client never appears in the sharer's chat.
            Assert.Equal(0, sharer.ChatLinesWith("Intruder"));

            viewer.NetworkManager.SendMessage(new ChatMessage("Viewer", "hello sharer"));
            viewer.NetworkManager.SendMessage(new MouseInputMessage(1, 0.25f, 0.5f));
            // The test reads Control back as true on the sharer.
            viewer.NetworkManager.SendMessage(new KeyboardInputMessage(65, false, true, false, false, 0, false, "a"));
            var frame = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            // A 3,000-byte frame whose values run 0 to 255 and repeat, so it must arrive intact.
            sharer.NetworkManager.SendMessage(new ScreenFrameMessage(frame.Length, 1, true, 1, System.DateTime.UtcNow, frame, false));
            sharer.NetworkManager.SendMessage(new ChatMessage("Sharer", "hello viewer"));

            sharer.WaitForChat("Viewer: hello sharer");
            Assert.Equal(0.25f, sharer.WaitFor<MouseInputMessage>().ViewerPourcentageWidth);
            Assert.True(sharer.WaitFor<KeyboardInputMessage>().Control);
            Assert.Equal(frame, viewer.WaitFor<ScreenFrameMessage>().Data);
            viewer.WaitForChat("Sharer: hello viewer");
            // long.MaxValue makes these lower bounds only: each side counted at least the frame's
            // bytes.
            Assert.InRange(sharer.NetworkManager.NbBytesUploaded, frame.Length, long.MaxValue);
            Assert.InRange(viewer.NetworkManager.NbBytesDownloaded, frame.Length, long.MaxValue);

            // The viewer leaving must produce both a NoViewerLeftRelayMessage and a chat line on
            // the sharer.
            viewer.NetworkManager.Disconnect();
            sharer.WaitFor<NoViewerLeftRelayMessage>();
            sharer.WaitForChat("Viewer has left the room");

            using var secondViewer = TestHost.Connect(Role.Viewer, servers.Relay.Port, room, "Second", "abcd");
            sharer.WaitForChat("Second has joined the room");
            sharer.NetworkManager.Disconnect();
            // After the sharer disconnects itself, the viewer is told it will not come back.
            Assert.False(secondViewer.WaitFor<SharerHasLeftMessage>().WillReconnect);
            secondViewer.WaitForStatus("The last sharer has left the room.");
        }

        [Fact]
        public void ClientReconnectsWhenTheRelayDropsIt()
        {
            var room = TestHost.NewRoom();
            using var sharer = TestHost.Connect(Role.Sharer, servers.Relay.Port, room, "Sharer", "abcd");
            sharer.WaitForChat("Connected to the relay server");

            // After the drop, a second "Connected" chat line shows the client reconnected without
            // help, and a viewer joining afterwards still finds the sharer in the room.
            servers.Relay.DropConnections();
            TestHost.WaitUntil(() => sharer.ChatLinesWith("Connected to the relay server") == 2);

            using var viewer = TestHost.Connect(Role.Viewer, servers.Relay.Port, room, "Viewer", "abcd");
            Assert.Equal(new[] { "Sharer", "Viewer" }, viewer.WaitFor<GetRoomUsernamesMessage>().RoomUsernames);
        }

        [Fact]
        public void WatchdogHoldsWhileTheRelayAnswersAndDropsASilentOne()
        {
            using var silentRelay = RelayServerStub.Start();
            // This relay sends no keep-alives.
            silentRelay.SendKeepAlives = false;
            using var onSilentRelay = TestHost.Connect(Role.Sharer, silentRelay.Port, TestHost.NewRoom(), "Sharer", "abcd");
            using var onRelay = TestHost.Connect(Role.Sharer, servers.Relay.Port, TestHost.NewRoom(), "Sharer", "abcd");

            // Waits up to 25 s for the client on the silent relay to reconnect. The one on the
            // answering relay must still have a single connect line and must have received
            // keep-alives.
            TestHost.WaitUntil(() => onSilentRelay.ChatLinesWith("Connected to the relay server") == 2, 25);
            Assert.Equal(1, onRelay.ChatLinesWith("Connected to the relay server"));
            Assert.True(onRelay.HasReceived<UnattendedKeepAliveMessage>());
        }
    }
}
