/*
 * Why a room's user list is asked for; only one reason exists.
 */
namespace Common.Client.Messages
{
    public enum GetRoomUsernamesReason : byte
    {
        UpdateRoomUserList
    }
}
