/*
 * Why a direct connection changed status: None, a validation or network failure, a timeout,
 * exhausted retries, or ValidRequest.
 */
namespace Common.Client
{
    public enum DirectConnectionStatusChangeReason
    {
        None,
        FailedToLoadNetworkInfo,
        ListenerNotStarted,
        InvalidIpAddress,
        InvalidPort,
        InvalidClientId,
        NotInTheSameSubnet,
        AlreadyAdded,
        Timeout,
        MaxRetryAttemptReached,
        ValidRequest
    }
}
