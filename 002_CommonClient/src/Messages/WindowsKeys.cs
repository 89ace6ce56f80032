namespace Common.Client.Messages
{
    /// <summary>
    /// Modifier key of a key combination, as a Windows virtual-key code.
    /// </summary>
    public enum WindowsKeys
    {
        Shift = 0x10,
        Control = 0x11,
        Alt = 0x12,
        Windows = 0x5B
    }
}
