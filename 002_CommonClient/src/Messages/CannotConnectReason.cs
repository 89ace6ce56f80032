/*
 * Why a connection was refused, stored in one byte; values count from 0 in declaration order, so
 * inserting or reordering members changes their numbers.
 */
namespace Common.Client.Messages
{
    public enum CannotConnectReason : byte
    {
        SharerAlreadyExist,
        TooManyConnectionFromDifferentAgent,
        TooManyConnectionFromDifferentComputerName,
        TooManyConnectionFromSameComputerName,
        InvalidLicense,
        TrialExpired,
        UnauthenticatedSession,
        UnattendedComputerNotRegistered,
        UnattendedIdAlreadyExist,
        SharerIsNotConnected,
        InvalidPassword,
        UnattendedServiceNotStarted,
        TooManyConnectionFromSameAgent,
        UsernameAlreadyUsed,
        UnAuthorizedViewer,
        TwoFAConnectExpired
    }
}
