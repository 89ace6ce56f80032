using System;
using Common.Client.Messages;

namespace Common.Client
{
    /// <summary>
    /// A peer of the direct connection: its info, its state and the times the eviction loop reads.
    /// </summary>
    internal class Peer
    {
        public PeerInfoMessage Info { get; set; }
        public PeerStatus Status { get; set; } = PeerStatus.Connecting;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastAck { get; set; } = DateTime.MinValue;
        public int ConnectionAttempt { get; set; }
    }
}
