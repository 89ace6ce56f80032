/*
 * Marks a sharer info message as a request or a response.
 */
namespace Common.Client.Messages
{
    public enum SharerInfoMessageType : byte
    {
        Request,
        Response
    }
}
