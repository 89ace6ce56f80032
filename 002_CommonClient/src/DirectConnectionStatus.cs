/*
 * State of a direct peer connection: connected, reconnecting or aborted.
 */
namespace Common.Client
{
    public enum DirectConnectionStatus
    {
        Connected,
        Reconnecting,
        Aborted
    }
}
