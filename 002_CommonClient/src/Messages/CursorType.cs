namespace Common.Client.Messages
{
    /// <summary>
    /// Shape of the sharer's mouse cursor.
    /// </summary>
    public enum CursorType : byte
    {
        Arrow,
        IBeam,
        Hand,
        Wait,
        Cross,
        SizeAll,
        SizeNS,
        SizeWE,
        SizeNWSE,
        SizeNESW,
        No,
        Hidden
    }
}
