namespace Common.Client.Messages
{
    /// <summary>
    /// A command the viewer asks the sharer's computer to run.
    /// </summary>
    public enum CommandName : byte
    {
        CtrlAltDel,
        KeyCombination
    }
}
