/*
 * State of a connection: Connecting, Connected, Disconnected or Failed.
 */
namespace Common.Client.Models
{
    public enum ConnectionStatus
    {
        Connecting,
        Connected,
        Disconnected,
        Failed
    }
}
