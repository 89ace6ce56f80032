/*
 * Checks DirectConnection between peers in one process over UDP: peers connect by hole punching
 * from each other's peer info, exchange encrypted messages, split large frames into fragments and
 * report each status change with a reason. The first test follows a working link, a peer that
 * never answers and a clean disconnect. The second feeds in invalid peer info, a stranger's
 * datagram, an unreachable peer and a malformed fragment, and checks that each is refused or
 * dropped without stopping later traffic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Common.Client;
using Common.Client.Helpers;
using Common.Client.Messages;
using CommonClient.Tests.Session;
using Xunit;

namespace CommonClient.Tests.Direct
{
    /// <summary>
    /// Runs inside the test network namespace: the peers reach each other on its 10.9.0.1.
    /// </summary>
    [Collection("servers")]
    public class DirectConnectionTests
    {
        /// <summary>
        /// Wraps one DirectConnection and records, under locks, what its callbacks report, because
        /// the callbacks may run on other threads than the test that reads the lists.
        /// </summary>
        private sealed class Peer : IDisposable
        {
            public readonly List<GenericMessage> Received = new List<GenericMessage>();
            public readonly List<DirectConnectionEvent> Events = new List<DirectConnectionEvent>();
            public readonly DirectConnection Connection;
            public readonly PeerInfoMessage Info;

            public Peer()
            {
                // The first callback is ignored; the second collects received messages and the
                // third collects status events.
                Connection = new DirectConnection(_ => { }, m => { lock (Received) Received.Add(m); }, e => { lock (Events) Events.Add(e); });
                // A fresh ClientId per peer lets Has tell events about different peers apart.
                var info = Connection.MyPeerInfo;
                info.ClientId = Guid.NewGuid();
                // As it crosses the relay.
                GenericMessage.TryParse(info.GetRawMessage(), null, 0, out var relayed);
                Info = (PeerInfoMessage)relayed;
            }

            public bool Has(DirectConnectionStatus status, DirectConnectionStatusChangeReason reason, PeerInfoMessage about)
            {
                lock (Events)
                {
                    // Events are matched by ClientId, not by reference, because Info is a parsed
                    // copy of the peer info that was sent.
                    return Events.Any(e => e.Status == status && e.Reason == reason && e.PeerInfo.ClientId == about.ClientId);
                }
            }

            public T WaitFor<T>(Func<T, bool> match) where T : GenericMessage => TestHost.WaitFor(Received, match);

            public void Dispose() => Connection.Disconnect();
        }

        public DirectConnectionTests(Servers servers)
        {
        }

        [Fact]
        public void PeersConnectDirectlyAndExchangeEncryptedMessages()
        {
            using var alice = new Peer();
            using var bob = new Peer();
            // This peer is disconnected at once, so it never answers and alice's attempts to reach
            // it must time out.
            var silent = new Peer();
            silent.Connection.Disconnect();
            Assert.Equal(IPAddress.Parse("10.9.0.1"), alice.Info.PrivateIpAddress);

            // Each side is given the other's info; the silent peer's info is given to alice only.
            alice.Connection.TryConnecting(bob.Info);
            bob.Connection.TryConnecting(alice.Info);
            alice.Connection.TryConnecting(silent.Info);
            TestHost.WaitUntil(() => alice.Has(DirectConnectionStatus.Connected, default, bob.Info) && bob.Has(DirectConnectionStatus.Connected, default, alice.Info));
            Assert.True(alice.Connection.AreClientsConnected);

            // A small frame goes in one datagram, a large one in fragments.
            var smallFrame = Enumerable.Range(0, 1000).Select(i => (byte)(i % 13)).ToArray();
            alice.Connection.SendToPeer(new ScreenFrameMessage(smallFrame.Length, 3, true, 3, DateTime.UtcNow, smallFrame, false));
            var frame = Enumerable.Range(0, 20000).Select(i => (byte)(i % 251)).ToArray();
            bob.Connection.SendToPeer(new ScreenFrameMessage(frame.Length, 7, true, 7, DateTime.UtcNow, frame, false));
            Assert.Equal(smallFrame, bob.WaitFor<ScreenFrameMessage>(m => m.FrameId == 3).Data);
            Assert.Equal(frame, alice.WaitFor<ScreenFrameMessage>(m => m.FrameId == 7).Data);
            // This is set once the 20000-byte frame arrived in fragments and was put back
            // together.
            Assert.True(alice.Connection.IsReceivingRecomposedMessages);

            // Allows up to 40 for the attempts at the silent peer to run out before the abort with
            // MaxRetryAttemptReached.
            TestHost.WaitUntil(() => alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.MaxRetryAttemptReached, silent.Info), 40);
            lock (alice.Events)
            {
                // The count is not filtered by peer; since bob's link shows no timeout, both
                // timeouts belong to the silent peer.
                Assert.Equal(2, alice.Events.Count(e => e.Status == DirectConnectionStatus.Reconnecting && e.Reason == DirectConnectionStatusChangeReason.Timeout));
            }

            // Keep-alives held the other link meanwhile.
            Assert.False(alice.Has(DirectConnectionStatus.Reconnecting, DirectConnectionStatusChangeReason.Timeout, bob.Info));
            Assert.True(bob.Connection.AreClientsConnected);

            bob.Connection.Disconnect();
            TestHost.WaitUntil(() => alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.ValidRequest, bob.Info));
            // After bob's Disconnect, alice both receives a WillDisconnectMessage and reports an
            // abort with reason ValidRequest.
            alice.WaitFor<WillDisconnectMessage>(m => true);
            Assert.False(alice.Connection.AreClientsConnected);
        }

        [Fact]
        public void InvalidOrUnknownPeersAreRefused()
        {
            using var alice = new Peer();
            using var bob = new Peer();

            // Each info breaks one rule: a zero port, no client id (this constructor takes no
            // Guid), and a private address outside alice's subnet.
            var noPort = new PeerInfoMessage(bob.Info.PublicIpAddress, 0, bob.Info.PrivateIpAddress, 0, bob.Info.EncryptionKey, Guid.NewGuid());
            var noId = new PeerInfoMessage(bob.Info.PublicIpAddress, bob.Info.PublicPort, bob.Info.PrivateIpAddress, bob.Info.PrivatePort, bob.Info.EncryptionKey);
            var elsewhere = new PeerInfoMessage(IPAddress.None, 4000, IPAddress.Parse("192.0.2.10"), 4000, bob.Info.EncryptionKey, Guid.NewGuid());
            alice.Connection.TryConnecting(noPort);
            alice.Connection.TryConnecting(noId);
            alice.Connection.TryConnecting(elsewhere);
            alice.Connection.TryConnecting(bob.Info);
            alice.Connection.TryConnecting(bob.Info);
            // These are asserted without waiting, so each refusal is expected while TryConnecting
            // runs; the second call with bob's info gives AlreadyAdded.
            Assert.True(alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.InvalidPort, noPort));
            Assert.True(alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.InvalidClientId, noId));
            Assert.True(alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.NotInTheSameSubnet, elsewhere));
            Assert.True(alice.Has(DirectConnectionStatus.Aborted, DirectConnectionStatusChangeReason.AlreadyAdded, bob.Info));

            // A valid message from a port no peer has is dropped.
            using (var stranger = new UdpClient(new IPEndPoint(IPAddress.Parse("10.9.0.1"), 0)))
            {
                // The message is well formed and encrypted but comes from a port that matches no
                // peer, so it must not reach Received.
                var raw = new EncryptedMessage(new ScreenFrameMessage(1, 1, true, 1, DateTime.UtcNow, new byte[1], false)).GetRawMessage();
                stranger.Send(raw, raw.Length, new IPEndPoint(alice.Info.PrivateIpAddress, alice.Info.PrivatePort));
            }

            // Half a second for a wrongly accepted message to show up before the check.
            Thread.Sleep(500);
            lock (alice.Received)
            {
                Assert.Empty(alice.Received);
            }

            // A peer that no send reaches (the namespace's broadcast address) does not stop hole
            // punching, and a malformed message from a known peer does not stop the next one.
            var unreachable = IPAddress.Parse("10.9.0.255");
            alice.Connection.TryConnecting(new PeerInfoMessage(unreachable, 4000, unreachable, 4000, bob.Info.EncryptionKey, Guid.NewGuid()));
            // Gives the sends toward the unreachable peer time to fail before alice is tested with
            // the next peer.
            Thread.Sleep(1500);
            using var insider = new UdpClient(new IPEndPoint(alice.Info.PrivateIpAddress, 0));
            // The 5000 ms timeout makes the Receive below throw rather than hang if alice never
            // sends.
            insider.Client.ReceiveTimeout = 5000;
            var insiderPort = ((IPEndPoint)insider.Client.LocalEndPoint).Port;
            // Peer info pointing at the insider socket makes alice send to it, and her first
            // datagram tells the insider which endpoint to reply to.
            alice.Connection.TryConnecting(new PeerInfoMessage(IPAddress.None, insiderPort, alice.Info.PrivateIpAddress, insiderPort, bob.Info.EncryptionKey, Guid.NewGuid()));
            var aliceEndpoint = new IPEndPoint(IPAddress.Any, 0);
            insider.Receive(ref aliceEndpoint);

            var fragment = new FragmentMessage(new string('e', 64), 10, 0, 1, new byte[10], 10).GetRawMessage();
            // Writes the int 5000 over four bytes of the serialized fragment, which the test
            // treats as a malformed message.
            BitConverter.GetBytes(5000).CopyTo(fragment, 82);
            // Encrypted with SecretHelper.AESEncryption and sent from the known insider endpoint,
            // so only its content is wrong.
            var malformed = new EncryptedMessage(fragment.Length, SecretHelper.AESEncryption.Encrypt(fragment)).GetRawMessage();
            var next = new EncryptedMessage(new ScreenFrameMessage(1, 5, true, 5, DateTime.UtcNow, new byte[1], false)).GetRawMessage();
            insider.Send(malformed, malformed.Length, aliceEndpoint);
            insider.Send(next, next.Length, aliceEndpoint);
            // The frame sent after the malformed one still arrives.
            alice.WaitFor<ScreenFrameMessage>(m => m.FrameId == 5);
        }
    }
}
