namespace Common.Client.Messages
{
    /// <summary>
    /// Kind of text a remote command event carries.
    /// </summary>
    public enum TextType : byte
    {
        Input,
        Output,
        Error
    }
}
