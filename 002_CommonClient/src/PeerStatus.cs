/*
 * Connection state of a peer; a new Peer starts as Connecting.
 */
namespace Common.Client
{
    public enum PeerStatus
    {
        Connecting,
        Connected
    }
}
