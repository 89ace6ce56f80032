/*
 * Reports a direct connection's change: the peer, its new status and why.
 */
using Common.Client.Messages;

namespace Common.Client
{
    public class DirectConnectionEvent
    {
        public PeerInfoMessage PeerInfo { get; set; }
        public DirectConnectionStatus Status { get; set; }
        public DirectConnectionStatusChangeReason Reason { get; set; }
    }
}
