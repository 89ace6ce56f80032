/*
 * Runs a UDP peer-to-peer link: one socket bound to a system-chosen port is read by a listener
 * thread, which queues each datagram for a processing thread that drops senders not found in
 * Peers, requires and decrypts encrypted messages, and then routes fragments, acks, probes and
 * disconnect notices. Background loops send hole-punch probes to Connecting peers and keep-alives
 * to Connected peers, record each probe's SHA-256 with the target peer id, and match returning
 * acks against that cache to mark peers Connected and refresh LastAck. An eviction loop gives
 * silent peers new connection attempts and then removes them, and a cleanup loop expires
 * unanswered hashes. All loops share Peers, the ack cache and one cancellation source, and
 * TryConnecting and MyPeerInfo block until the network-info thread has finished. Disconnect
 * notifies peers, cancels the shared source, closes the socket and joins the threads.
 */
using Common.Client.Extensions;
using Common.Client.Helpers;
using Common.Client.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Common.Client
{
    public class DirectConnection
    {
        #region Methods

        /// <summary>
        /// Starts every worker as soon as the object exists, so no start call is needed; the caller
        /// must call Disconnect to stop them. Several workers are threads with async delegates:
        /// each such thread exits at its first await that does not finish synchronously, and its
        /// loop then runs on thread-pool threads.
        /// </summary>
        public DirectConnection(Action<string> logger, Action<GenericMessage> processDirectMessage, Action<DirectConnectionEvent> connectionStatusChangedDel)
        {
            log = logger;
            OnDirectConnectionStatusChanged = connectionStatusChangedDel;
            ProcessDirectMessage = processDirectMessage;
            // Returns at once; addresses are filled in on another thread, and LoadNetworkInfoEvent
            // is set when they are ready.
            LoadNetworkInfo();

            log($"Start listening on direct connection at: {DateTimeOffset.Now}");

            // The helper is handed ProcessRawMessage as its callback for reassembled messages and
            // gets this instance's cancellation source by reference.
            FragmentHelper =
                new FragmentMessageHelper(logger, ProcessRawMessage, ref ListenerCancellationTokenSource);

            // Port 0 makes the operating system choose a free port; ListenerPort records it, and
            // MyPeerInfo advertises it as both the public and the private port.
            Listener = new UdpClient();
            Listener.Client.ExclusiveAddressUse = true;
            Listener.Client.Bind(new IPEndPoint(IPAddress.Any, 0));

            ListenerPort = ((IPEndPoint)Listener.Client.LocalEndPoint).Port;
            IsListening = true;

            ListeningThread = new Thread(() =>
            {
                Listen();
            })
            {
                IsBackground = true,
                Name = "Direct listener thread"
            };
            ListeningThread.Start();

            ProcessIncomingMessagesThread = new Thread(ProcessIncomingMessages)
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "Process incoming messages thread"
            };
            ProcessIncomingMessagesThread.Start();

            KeepAliveThread = new Thread(async () =>
            {
                await KeepAliveAsync();
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "Keep direct connection alive thread"
            };
            KeepAliveThread.Start();

            HolePunchingThread = new Thread(async () =>
            {
                await HolePunchAsync();
            })
            {
                IsBackground = true,
                Priority = ThreadPriority.Normal,
                Name = "Hole punching thread"
            };
            HolePunchingThread.Start();

            EvictPeerThread = new Thread(async () =>
            {
                await EvictPeer();
            })
            {
                IsBackground = true,
                Name = "Evict peer thread"
            };
            EvictPeerThread.Start();

            MessagesSha256ToBeAcknowledgedCacheThread = new Thread(async () =>
            {
                await CleanMessagesSha256();
            })
            {
                IsBackground = true,
                Name = "Clean messages SHA256"
            };
            MessagesSha256ToBeAcknowledgedCacheThread.Start();
        }

        /// <summary>
        /// Callback for messages that FragmentHelper has rebuilt from fragments; the fragments were
        /// already decrypted, so the bytes are parsed directly, and only a successful parse
        /// refreshes LastReceivedRecomposedMessage.
        /// </summary>
        private void ProcessRawMessage(byte[] rawMessage)
        {
            if (GenericMessage.TryParseDirectMessage(rawMessage, out var message))
            {
                LastReceivedRecomposedMessage = DateTime.Now;
                ProcessDirectMessage?.Invoke(message);
            }
        }

        /// <summary>
        /// Validates a peer description and registers it in Peers. Each failed check raises an
        /// Aborted event with its own reason and returns; success raises no event, and the peer is
        /// then handled by the hole-punch loop, which acts on peers whose status is Connecting.
        /// </summary>
        public void TryConnecting(PeerInfoMessage peerInfoMessage)
        {
            log($"Try connecting to {peerInfoMessage}");

            // WaitOne with no timeout blocks the caller until the network-info thread sets the
            // event.
            if (!LoadNetworkInfoEvent.WaitOne())
            {
                log("Failed to load network info");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.FailedToLoadNetworkInfo
                });
                return;
            }

            if (!IsListening)
            {
                log($"Listener is not started");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.ListenerNotStarted
                });
                return;
            }

            // Only the private address is checked against None here; a public address of None is
            // handled by GetPeerEndpoint, which then falls back to the private route.
            if (IPAddress.None.Equals(peerInfoMessage.PrivateIpAddress))
            {
                log($"Invalid ip address");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidIpAddress
                });
                return;
            }

            if (peerInfoMessage.PrivatePort == 0 || peerInfoMessage.PublicPort == 0)
            {
                log($"Invalid port");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidPort
                });
                return;
            }

            if (Guid.Empty.Equals(peerInfoMessage.ClientId))
            {
                log($"Invalid client ID");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.InvalidClientId
                });
                return;
            }

            // Run after the network info is loaded, because GetPeerEndpoint compares against our
            // own public address, private address and subnet mask.
            if (GetPeerEndpoint(peerInfoMessage) == null)
            {
                log($"Cannot connect to the given IP addresses as they are not part of the same subnet");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.NotInTheSameSubnet
                });
                return;
            }

            // Catches a peer already present under another client id by looking up both of its
            // advertised endpoints among existing peers.
            if (IsPacketAuthorized(peerInfoMessage))
            {
                log($"Client is already authorized");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.AlreadyAdded
                });
                return;
            }

            // TryAdd fails when the same client id is already registered, for example when two
            // calls for one peer race each other.
            if (!Peers.TryAdd(peerInfoMessage.ClientId, new Peer { Info = peerInfoMessage }))
            {
                log($"Client is already authorized");
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    PeerInfo = peerInfoMessage, Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.AlreadyAdded
                });
            }
        }

        /// <summary>
        /// Every 5 seconds, sends a keep-alive to each Connected peer and records its hash so that
        /// the returning ack refreshes the peer's LastAck before eviction.
        /// </summary>
        private async Task KeepAliveAsync()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenKeepAliveMessage, ListenerCancellationTokenSource.Token);

                    // Both own addresses still None means network info is not ready, so
                    // GetPeerEndpoint could not pick a route yet.
                    if (IPAddress.None.Equals(PublicIPAddress) && IPAddress.None.Equals(PrivateIPAddress))
                    {
                        continue;
                    }

                    // Lazy query over the concurrent dictionary; Any and foreach each enumerate it
                    // again, so peers can change between the two.
                    var connectedPeers = Peers.Where(kvp => PeerStatus.Connected.Equals(kvp.Value.Status));
                    if (connectedPeers.Any())
                    {
                        foreach (var connectedPeer in connectedPeers)
                        {
                            var endpoint = GetPeerEndpoint(connectedPeer.Value.Info);
                            if (endpoint == null)
                            {
                                continue;
                            }
                            
                            var message = new KeepAliveMessage();

                            // The hash is taken on the unencrypted message bytes; the receiver
                            // hashes the decrypted message the same way, and an ack matches only
                            // when the two hashes are equal.
                            var hash = SecretHelper.ComputeSha256Hash(message.GetRawMessage());
                            // TryAdd leaves any entry already stored under the same hash in place,
                            // keeping its original peer id and time.
                            MessagesSha256ToBeAcknowledgedCache.TryAdd(hash, new KeyValuePair<Guid, DateTime>(connectedPeer.Key, DateTime.UtcNow));

                            SendToPeerNow(connectedPeer.Value.Info, new GenericMessage[] { message });
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log("Direct connection listener has been cancelled");
            }
            catch (Exception ex)
            {
                log($"An error occurred while sending keep alive message: {ex.Message}");
            }
        }

        /// <summary>
        /// Every second, probes each peer whose status is Connecting; an ack to one of these probes
        /// is what moves the peer to Connected in ProcessIncomingMessages.
        /// </summary>
        private async Task HolePunchAsync()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenHolePunch, ListenerCancellationTokenSource.Token);

                    if (IPAddress.None.Equals(PublicIPAddress) && IPAddress.None.Equals(PrivateIPAddress))
                    {
                        continue;
                    }

                    var connectedPeers = Peers.Where(kvp => PeerStatus.Connecting.Equals(kvp.Value.Status));
                    if (connectedPeers.Any())
                    {
                        foreach (var connectedPeer in connectedPeers)
                        {
                            var endpoint = GetPeerEndpoint(connectedPeer.Value.Info);
                            if (endpoint == null)
                            {
                                continue;
                            }

                            var message = new HolePunchMessage();
                            var messageRaw = message.GetRawMessage();

                            var peerId = connectedPeer.Key;
                            var hash = SecretHelper.ComputeSha256Hash(messageRaw);

                            // Recorded before sending, so an ack that arrives quickly still finds
                            // the entry.
                            MessagesSha256ToBeAcknowledgedCache.TryAdd(hash, new KeyValuePair<Guid, DateTime>(peerId, DateTime.UtcNow));

                            SendToPeerNow(connectedPeer.Value.Info, new GenericMessage[] { message });
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log("Direct connection listener has been cancelled");
            }
            catch (Exception ex)
            {
                log($"An error occurred while sending hole punch message: {ex.Message}");
            }
        }

        /// <summary>
        /// Every second, finds peers that have been silent for more than 10 seconds and either
        /// restarts their connection attempt or removes them once the attempt count reaches 3.
        /// </summary>
        private async Task EvictPeer()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(DelayInMsBetweenEvictionCheck, ListenerCancellationTokenSource.Token);

                    var peersToBeEvicted = new List<Guid>();
                    foreach (var peerKvp in Peers)
                    {
                        var peer = peerKvp.Value;
                        var isPeerToBeEvicted = false;
                        // A Connecting peer is timed from when its current attempt started, a
                        // Connected peer from its last ack; with keep-alives every 5 seconds a
                        // Connected peer gets about two chances to answer within the window.
                        if (PeerStatus.Connecting.Equals(peer.Status))
                        {
                            isPeerToBeEvicted = (DateTime.UtcNow - peer.CreatedAt) > MaxTimeWithNoReplyBeforeEviction;
                        }
                        else
                        {
                            isPeerToBeEvicted = (DateTime.UtcNow - peer.LastAck) > MaxTimeWithNoReplyBeforeEviction;
                        }

                        if (isPeerToBeEvicted)
                        {
                            peersToBeEvicted.Add(peerKvp.Key);
                        }
                    }

                    // Eviction is done in a second pass over collected ids so that Peers is not
                    // changed while being enumerated, and each id is looked up again in case it
                    // was removed meanwhile.
                    foreach (var peerId in peersToBeEvicted)
                    {
                        if (Peers.TryGetValue(peerId, out var peer))
                        {
                            // This class never resets the count. Starting from 0, the first
                            // eviction makes it 1 and logs attempt 2, the second makes it 2 and
                            // logs attempt 3, and the third makes it 3 and removes the peer.
                            peer.ConnectionAttempt++;
                            if (peer.ConnectionAttempt < 3)
                            {
                                log($"Peer {peerId} disconnected - retry connecting [attempt {peer.ConnectionAttempt + 1}]");
                                // Resetting CreatedAt gives the new attempt its own full 10-second
                                // window before the next eviction check.
                                peer.Status = PeerStatus.Connecting;
                                peer.CreatedAt = DateTime.UtcNow;
                                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                                {
                                    Status = DirectConnectionStatus.Reconnecting,
                                    Reason = DirectConnectionStatusChangeReason.Timeout,
                                    PeerInfo = peer.Info
                                });
                            }
                            else
                            {
                                log($"Peer {peerId} disconnected and max connection attempt reached - aborting new connection attempt");
                                // Raises the Aborted event only if this call actually removed the
                                // peer, so a peer removed concurrently does not get a second
                                // event.
                                if (Peers.TryRemove(peerId, out var removedPeer))
                                {
                                    OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                                    {
                                        Status = DirectConnectionStatus.Aborted,
                                        Reason = DirectConnectionStatusChangeReason.MaxRetryAttemptReached,
                                        PeerInfo = removedPeer.Info
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log("Direct connection listener has been cancelled");
            }
            catch (Exception ex)
            {
                log($"An error occurred while evicting peers: {ex.Message}");
            }
        }

        /// <summary>
        /// Once a second, drops ack-cache entries older than MaxTimeWaitingForAck; an ack arriving
        /// after that is logged as unknown and no longer updates its peer.
        /// </summary>
        private async Task CleanMessagesSha256()
        {
            try
            {
                while (!ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), ListenerCancellationTokenSource.Token);

                    var itemsToBeRemoved = new List<string>();
                    var now = DateTime.UtcNow;

                    foreach (var itemKvp in MessagesSha256ToBeAcknowledgedCache)
                    {
                        var kvp = itemKvp.Value;
                        // kvp.Value is the UTC time the hash was stored; an entry stored at 12.0 s
                        // with the 10-second limit is removed by the first pass after 22.0 s.
                        if(kvp.Value.Add(MaxTimeWaitingForAck) < now)
                        {
                            itemsToBeRemoved.Add(itemKvp.Key);
                        }
                    }

                    // Removal happens after the enumeration, in the same two-pass pattern as
                    // EvictPeer.
                    foreach(var sha in itemsToBeRemoved)
                    {
                        MessagesSha256ToBeAcknowledgedCache.TryRemove(sha, out _);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                log("Direct connection listener has been cancelled");
            }
            catch (Exception ex)
            {
                log($"An error occurred while cleaning messages SHA256: {ex.Message}");
            }
        }

        /// <summary>
        /// Single consumer of IncomingMessages; every datagram goes through sender check, parse,
        /// encryption check and decryption before its type decides where it goes, and any failed
        /// step drops the datagram with a log line.
        /// </summary>
        private void ProcessIncomingMessages()
        {
            while (!ListenerCancellationTokenSource.IsCancellationRequested)
            {
                try
                {
                    // Blocks until a datagram is queued or the shared source is cancelled;
                    // cancellation throws OperationCanceledException, and the loop condition then
                    // ends the thread.
                    var messageReceived = IncomingMessages.Take(ListenerCancellationTokenSource.Token);
                    var senderIpEndpoint = messageReceived.Key;
                    var rawMessage = messageReceived.Value;

                    // The sender endpoint must match a registered peer, whose EncryptionKey is
                    // then used for decryption.
                    if (!IsPacketAuthorized(senderIpEndpoint, out var peer))
                    {
                        log($"Message received from an unauthorized IP Address {senderIpEndpoint.Address}");
                        continue;
                    }


                    if (!GenericMessage.TryParseDirectMessage(rawMessage, out var message))
                    {
                        log("Failed to parse message.");
                        continue;
                    }

                    // Plain messages are refused; only the EncryptedMessage wrapper is accepted on
                    // this link.
                    if (!MessageType.Encrypted.Equals(message.Type) || !(message is EncryptedMessage encryptedMessage))
                    {
                        log("Unencrypted message received");
                        continue;
                    }

                    if (!encryptedMessage.TryDecryptMessage(peer.Info.EncryptionKey, out message))
                    {
                        log("Cannot decrypt message");
                        continue;
                    }

                    // Fragments are handed to FragmentHelper, which calls ProcessRawMessage once a
                    // whole message is rebuilt.
                    if (message is FragmentMessage fragmentMessage)
                    {
                        FragmentHelper.FragmentMessages.TryAdd(fragmentMessage);
                        continue;
                    }

                    if (message is AckMessage ackMessage)
                    {
                        // An ack is tied to a peer through the hash it carries, not through the
                        // sender endpoint; the cache entry stays in place, so repeated acks within
                        // 10 seconds each refresh LastAck.
                        if (!MessagesSha256ToBeAcknowledgedCache.TryGetValue(ackMessage.Sha256, out var peerIdKvp))
                        {
                            log("Unknown ack message received");
                            continue;
                        }

                        var peerId = peerIdKvp.Key;
                        if (!Peers.TryGetValue(peerId, out var receivedPeer))
                        {
                            log($"Message received from an unknown peer [id: {peerId}]");
                            continue;
                        }

                        receivedPeer.LastAck = DateTime.UtcNow;

                        // Only the first ack for a connecting peer raises the Connected event;
                        // later acks just refresh LastAck.
                        if (PeerStatus.Connecting.Equals(receivedPeer.Status))
                        {
                            receivedPeer.Status = PeerStatus.Connected;
                            OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                            {
                                Status = DirectConnectionStatus.Connected,
                                PeerInfo = receivedPeer.Info
                            });
                        }
                        continue;
                    }

                    // Probes from the other side are answered with an ack carrying the hash of the
                    // decrypted probe, which the sender matches against its own ack cache.
                    if (message is HolePunchMessage || message is KeepAliveMessage)
                    {
                        // Matches on either advertised address but only on the public port, which
                        // is narrower than IsPacketAuthorized, which also accepts the private
                        // port.
                        var receivedPeer = Peers.FirstOrDefault(kvp => (kvp.Value.Info.PublicIpAddress.Equals(senderIpEndpoint.Address) || kvp.Value.Info.PrivateIpAddress.Equals(senderIpEndpoint.Address))
                                                    && kvp.Value.Info.PublicPort.Equals(senderIpEndpoint.Port));

                        // FirstOrDefault on a dictionary yields a default pair with an empty Guid
                        // key when nothing matches, so a probe from a peer known only by its
                        // private port gets no ack.
                        if (Guid.Empty.Equals(receivedPeer.Key))
                        {
                            continue;
                        }

                        var rawMessageHash = SecretHelper.ComputeSha256Hash(message.GetRawMessage());
                        // Answered straight to the sender's endpoint rather than through
                        // GetPeerEndpoint, so the ack follows the route the probe arrived on.
                        Listener?.Client?.SendTo(new EncryptedMessage(new AckMessage(rawMessageHash)).GetRawMessage(), senderIpEndpoint);

                        continue;
                    }

                    // There is no continue in this branch, so after the peer is removed the notice
                    // is also passed on to ProcessDirectMessage.
                    if(message is WillDisconnectMessage)
                    {
                        log($"Peer [id: {peer.Info.ClientId}] is disconnecting");

                        if (Peers.TryRemove(peer.Info.ClientId, out var removedPeer))
                        {
                            log($"Peer successfully removed");

                            OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                            {
                                Status = DirectConnectionStatus.Aborted,
                                Reason = DirectConnectionStatusChangeReason.ValidRequest,
                                PeerInfo = peer.Info
                            });
                        }
                    }

                    // Every other decrypted, non-fragment message reaches the caller's handler.
                    ProcessDirectMessage?.Invoke(message);
                }
                catch (OperationCanceledException)
                {
                    // Logged once when cancellation wakes Take; the while condition then stops the
                    // loop.
                    log("Direct connection listener has been cancelled");
                }
                catch (Exception ex)
                {
                    log($"An error occurred while processing incoming messages: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Broadcasts one message to every Connected peer; with no Connected peer the message is
        /// dropped without a log line.
        /// </summary>
        public void SendToPeer(GenericMessage message) 
        {
            var peersConnected = Peers.Where(kvp => PeerStatus.Connected.Equals(kvp.Value.Status));
            if (!peersConnected.Any())
            {
                return;
            }

            List<GenericMessage> messagesToSend = null;
            // Only screen frames longer than FragmentMessage.MaxDataLength are split. All other
            // messages are sent as a single datagram whatever their size.
            if (message is ScreenFrameMessage screenFrameMessage && screenFrameMessage.FrameLength > FragmentMessage.MaxDataLength)
            {
                messagesToSend = message.SplitMessage();
            }
            else
            {
                messagesToSend = new List<GenericMessage>(1) { message };
            }

            foreach (var peer in peersConnected)
            {
                // Each peer is sent to on a thread-pool thread; all work items share the same list
                // of messages, and each encrypts them separately.
                ThreadPool.QueueUserWorkItem((state) => SendToPeerNow((PeerInfoMessage)state, messagesToSend), peer.Value.Info);
            }
        }

        /// <summary>
        /// Sends a batch synchronously on the calling thread; a peer with no usable route is
        /// skipped, and an exception logs and abandons the rest of the batch.
        /// </summary>
        private void SendToPeerNow(PeerInfoMessage peerInfo, IEnumerable<GenericMessage> messagesToSend)
        {
            try
            {
                var endpoint = GetPeerEndpoint(peerInfo);
                if (endpoint == null)
                {
                    return;
                }

                foreach (var messageToSend in messagesToSend)
                {
                    // One datagram per message, each wrapped in its own EncryptedMessage.
                    Listener?.Client?.SendTo(new EncryptedMessage(messageToSend).GetRawMessage(), endpoint);
                }
            }
            catch(Exception ex)
            {
                log($"Cannot send message to peer {peerInfo.ClientId}: {ex.Message}");
            }
        }
        #endregion

        #region Properties
        public bool IsListening { get; private set; }

        /// <summary>
        /// The port the operating system assigned when the socket was bound to port 0.
        /// </summary>
        internal int ListenerPort { get; private set; }
        #endregion

        #region Computed properties
        /// <summary>
        /// Waits up to 5 seconds, reusing the keep-alive interval constant, for network info before
        /// reporting readiness.
        /// </summary>
        public bool IsConnectionReady
        {
            get
            {
                return LoadNetworkInfoEvent.WaitOne(DelayInMsBetweenKeepAliveMessage) && IsListening;
            }
        }
        /// <summary>
        /// True when a reassembled message was parsed in the last 10 seconds; this value is kept in
        /// local time, unlike the UTC times used for peers.
        /// </summary>
        public bool IsReceivingRecomposedMessages
        {
            get
            {
                return (DateTime.Now - LastReceivedRecomposedMessage).TotalSeconds < 10;
            }
        }

        public bool AreClientsConnected => Peers.Any(peerKvp => PeerStatus.Connected.Equals(peerKvp.Value.Status));
        /// <summary>
        /// True only while Peers is empty; a peer still connecting already makes it false.
        /// </summary>
        public bool IsWaitingForPeers => Peers.Count() == 0;
        #endregion

        #region Private methods
        /// <summary>
        /// Producer side of IncomingMessages; reads datagrams on the dedicated listening thread
        /// until IsListening is cleared or the source is cancelled.
        /// </summary>
        private void Listen()
        {
            try
            {
                // The buffer is sized to the socket's receive buffer and reused for every
                // datagram.
                var buffer = new byte[Listener.Client.ReceiveBufferSize];
                EndPoint remoteEndpoint = new IPEndPoint(IPAddress.Any, 0);

                while (IsListening && !ListenerCancellationTokenSource.IsCancellationRequested)
                {
                    try
                    {
                        // ReceiveFrom blocks. Close in Disconnect makes it throw, and the general
                        // catch logs that as an error. A socket error while still listening, such
                        // as a reset from a closed port, is logged and the next receive goes on.
                        var receivedLength = Listener.Client.ReceiveFrom(buffer, ref remoteEndpoint);
                        // Each datagram is copied to an array of its exact length, so queued items
                        // do not share the reused buffer.
                        var rawMessage = new byte[receivedLength];
                        Buffer.BlockCopy(buffer, 0, rawMessage, 0, receivedLength);

                        var senderIpEndpoint = (IPEndPoint)remoteEndpoint;
                        IncomingMessages.TryAdd(new KeyValuePair<IPEndPoint, byte[]>(senderIpEndpoint, rawMessage));
                    }
                    catch (SocketException ex) when (IsListening)
                    {
                        log($"An error occurred while receiving on direct connections: {ex.Message}");
                    }
                }

                log("Direct connection listener has been requested to stop - stopping new connection");
            }
            catch (OperationCanceledException)
            {
                log("Direct connection listener has been cancelled");
            }
            catch (Exception ex)
            {
                log($"An error occurred while listening on direct connections: {ex.Message}");
            }
        }

        /// <summary>
        /// Looks up a registered peer for a sender endpoint. A peer matches when the port equals
        /// either of its advertised ports and the address equals either of its advertised
        /// addresses, in any combination; the first match in dictionary order wins.
        /// </summary>
        private bool IsPacketAuthorized(IPEndPoint senderIpEndpoint, out Peer peer)
        {
            peer = null;
            if (senderIpEndpoint == null)
            {
                return false;
            }

            // None, Any or port 0 cannot name a real sender, so such endpoints are refused before
            // the scan.
            if (IPAddress.None.Equals(senderIpEndpoint.Address) || senderIpEndpoint.Port == 0)
            {
                return false;
            }

            if (IPAddress.Any.Equals(senderIpEndpoint.Address))
            {
                return false;
            }

            foreach (var kvp in Peers)
            {
                if (kvp.Value.Info.PrivatePort.Equals(senderIpEndpoint.Port) || kvp.Value.Info.PublicPort.Equals(senderIpEndpoint.Port))
                {
                    if (kvp.Value.Info.PublicIpAddress.Equals(senderIpEndpoint.Address) || kvp.Value.Info.PrivateIpAddress.Equals(senderIpEndpoint.Address))
                    {
                        peer = kvp.Value;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True when either endpoint advertised in the message already belongs to a registered
        /// peer; TryConnecting uses this to refuse duplicates.
        /// </summary>
        private bool IsPacketAuthorized(PeerInfoMessage peerInfoMessage)
        {
            return IsPacketAuthorized(new IPEndPoint(peerInfoMessage.PrivateIpAddress, peerInfoMessage.PrivatePort), out _) ||
                   IsPacketAuthorized(new IPEndPoint(peerInfoMessage.PublicIpAddress, peerInfoMessage.PublicPort), out _);
        }
        /// <summary>
        /// Fills PublicIPAddress, PrivateIPAddress and SubnetMask on a separate thread and then
        /// sets LoadNetworkInfoEvent, which every waiter depends on.
        /// </summary>
        private void LoadNetworkInfo()
        {
            new Thread(async () =>
            {
                PublicIPAddress = await UserClient.GetPublicIp();
                log($"Public IP Address: {PublicIPAddress}");
                // Both are reset to None so that the scan below can detect when it has found an
                // address.
                PrivateIPAddress = IPAddress.None;
                SubnetMask = IPAddress.None;

                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                foreach (var ni in networkInterfaces)
                {
                    // Stops at the first interface that yielded an address, so the result is the
                    // first IPv4 address of the first non-loopback interface that is up.
                    if (!PrivateIPAddress.Equals(IPAddress.None) && !SubnetMask.Equals(IPAddress.None))
                    {
                        break;
                    }

                    if (NetworkInterfaceType.Loopback.Equals(ni.NetworkInterfaceType))
                    {
                        continue;
                    }

                    if (!OperationalStatus.Up.Equals(ni.OperationalStatus))
                    {
                        continue;
                    }

                    foreach (var ip in ni.GetIPProperties().UnicastAddresses)
                    {
                        // Only IPv4 addresses are taken, since the subnet test relies on an IPv4
                        // mask; if none is found, both values stay None.
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            PrivateIPAddress = ip.Address;
                            SubnetMask = ip.IPv4Mask;
                            break;
                        }
                    }
                }

                log($"Subnet mask: {SubnetMask}");
                log($"Private IP Address: {PrivateIPAddress}");

                // Set after the scan; if no interface qualifies, waiters are still released, with
                // private address and mask left as None.
                LoadNetworkInfoEvent.Set();
            }).Start();
        }

        /// <summary>
        /// Chooses how to reach a peer: its public endpoint when both sides know their public
        /// address and the two differ, otherwise its private endpoint when it lies in our subnet,
        /// otherwise null, meaning the peer cannot be reached.
        /// </summary>
        private IPEndPoint GetPeerEndpoint(PeerInfoMessage peerInfoMessage)
        {
            // Equal public addresses mean both sides share one public address, so traffic goes to
            // the private endpoint instead.
            if (!IPAddress.None.Equals(PublicIPAddress) && !IPAddress.None.Equals(peerInfoMessage.PublicIpAddress) && !peerInfoMessage.PublicIpAddress.Equals(PublicIPAddress))
            {
                return new IPEndPoint(peerInfoMessage.PublicIpAddress, peerInfoMessage.PublicPort);
            }
            else if (!IPAddress.None.Equals(PrivateIPAddress) && !IPAddress.None.Equals(peerInfoMessage.PrivateIpAddress) &&
                         peerInfoMessage.PrivateIpAddress.IsInSameSubnet(PrivateIPAddress, SubnetMask))
            {
                return new IPEndPoint(peerInfoMessage.PrivateIpAddress, peerInfoMessage.PrivatePort);
            }

            // Callers take null as no route: TryConnecting aborts with NotInTheSameSubnet, and the
            // send loops skip the peer.
            return null; 
        }
        #endregion

        #region Variables
        private Action<string> log;

        private Action<GenericMessage> ProcessDirectMessage;
        private Action<DirectConnectionEvent> OnDirectConnectionStatusChanged;

        private UdpClient Listener;

        /// <summary>
        /// Shared by every loop and by FragmentHelper; cancelling it in Disconnect is what ends
        /// them.
        /// </summary>
        private CancellationTokenSource ListenerCancellationTokenSource = new CancellationTokenSource();
        private readonly Thread ListeningThread;
        private Thread KeepAliveThread;
        private Thread HolePunchingThread;
        private Thread EvictPeerThread;
        private Thread MessagesSha256ToBeAcknowledgedCacheThread;
        private Thread ProcessIncomingMessagesThread;
        /// <summary>
        /// Maps the SHA-256 of each probe sent to the target peer id and the UTC time it was
        /// stored; filled by the probe loops, read on acks, emptied by CleanMessagesSha256.
        /// </summary>
        private ConcurrentDictionary<string, KeyValuePair<Guid, DateTime>> MessagesSha256ToBeAcknowledgedCache = new ConcurrentDictionary<string, KeyValuePair<Guid, DateTime>>();

        /// <summary>
        /// Registered peers keyed by client id; written by TryConnecting, the eviction loop and
        /// disconnect notices, and read by every other loop.
        /// </summary>
        private ConcurrentDictionary<Guid, Peer> Peers = new ConcurrentDictionary<Guid, Peer>();
        /// <summary>
        /// Unbounded FIFO hand-off from the listening thread to ProcessIncomingMessages, each item
        /// holding the sender endpoint and the datagram bytes.
        /// </summary>
        BlockingCollection<KeyValuePair<IPEndPoint, byte[]>> IncomingMessages =
                    new BlockingCollection<KeyValuePair<IPEndPoint, byte[]>>(new ConcurrentQueue<KeyValuePair<IPEndPoint, byte[]>>());

        /// <summary>
        /// None marks an address that is not yet known, or that the scan could not find.
        /// </summary>
        private IPAddress PublicIPAddress = IPAddress.None;
        private IPAddress PrivateIPAddress = IPAddress.None;
        private IPAddress SubnetMask = IPAddress.None;

        /// <summary>
        /// Stays set once loaded, so every later wait returns at once.
        /// </summary>
        private ManualResetEvent LoadNetworkInfoEvent = new ManualResetEvent(false);
        /// <summary>
        /// Applies both to connecting peers, from CreatedAt, and to connected peers, from LastAck.
        /// </summary>
        private static TimeSpan MaxTimeWithNoReplyBeforeEviction = TimeSpan.FromSeconds(10);
        private static TimeSpan MaxTimeWaitingForAck = TimeSpan.FromSeconds(10);

        private FragmentMessageHelper FragmentHelper;

        private const int DelayInMsBetweenHolePunch = 1000;
        private const int DelayInMsBetweenKeepAliveMessage = 5000;
        private const int DelayInMsBetweenEvictionCheck = 1000;
        /// <summary>
        /// Starts at MinValue so IsReceivingRecomposedMessages is false until the first reassembled
        /// message arrives.
        /// </summary>
        private DateTime LastReceivedRecomposedMessage = DateTime.MinValue;

        /// <summary>
        /// Builds this side's description for the other peer; it blocks until network info is
        /// loaded and throws ApplicationException if the wait reports failure.
        /// </summary>
        public PeerInfoMessage MyPeerInfo
        {
            get
            {
                if (!LoadNetworkInfoEvent.WaitOne())
                {
                    throw new ApplicationException("Failed to load network info");
                }

                // The same listener port is advertised as both public and private port, together
                // with the key from SecretHelper.
                return new PeerInfoMessage(PublicIPAddress, ListenerPort, PrivateIPAddress, ListenerPort, SecretHelper.AESEncryption.GetEncryptionKey());
            }
        }
        #endregion
        /// <summary>
        /// Stops the link: tells connected peers, reports every registered peer as Aborted, clears
        /// IsListening, cancels the shared source, closes the socket and then waits for the
        /// workers.
        /// </summary>
        public void Disconnect()
        {
            // Inform peer, here rather than through SendToPeer's thread pool, so that the notice
            // is sent before the socket closes below.
            foreach (var connectedPeer in Peers.Where(kvp => PeerStatus.Connected.Equals(kvp.Value.Status)))
            {
                SendToPeerNow(connectedPeer.Value.Info, new GenericMessage[] { new WillDisconnectMessage() });
            }

            // Peers is not cleared here, so the registered entries remain after the Aborted
            // events.
            foreach (var peer in Peers)
            {
                OnDirectConnectionStatusChanged?.Invoke(new DirectConnectionEvent
                {
                    Status = DirectConnectionStatus.Aborted,
                    Reason = DirectConnectionStatusChangeReason.ValidRequest,
                    PeerInfo = peer.Value.Info
                });
            }

            // Cleared before the socket closes, so the exception from the interrupted receive
            // fails the when filter in Listen and reaches its outer catch.
            IsListening = false;
            // Wakes the Take in ProcessIncomingMessages and the delays in the timed loops, ending
            // them with OperationCanceledException.
            ListenerCancellationTokenSource.Cancel();

            if (Listener != null)
            {
                Listener.Close();
            }

            // Each join waits at most 1 second, so Disconnect returns even if a worker has not
            // finished.
            if (KeepAliveThread != null)
            {
                KeepAliveThread.Join(1000);
            }

            if (ListeningThread != null)
            {
                ListeningThread.Join(1000);
            }

            if (FragmentHelper != null)
            {
                FragmentHelper.Stop();
            }

            if (EvictPeerThread != null)
            {
                EvictPeerThread.Join(1000);
            }

            if(ProcessIncomingMessagesThread != null)
            {
                ProcessIncomingMessagesThread.Join(1000);
            }

            if (MessagesSha256ToBeAcknowledgedCacheThread != null)
            {
                MessagesSha256ToBeAcknowledgedCacheThread.Join(1000);
            }
        }
    }
}
