namespace Common.Client.Messages
{
    /// <summary>
    /// Why the sharer's session changed; the values are those of the operating system's session
    /// switch notification, which the sharer passes on as a number.
    /// </summary>
    public enum SessionSwitchReason : byte
    {
        ConsoleConnect = 1,
        ConsoleDisconnect = 2,
        RemoteConnect = 3,
        RemoteDisconnect = 4,
        SessionLogon = 5,
        SessionLogoff = 6,
        SessionLock = 7,
        SessionUnlock = 8
    }
}
