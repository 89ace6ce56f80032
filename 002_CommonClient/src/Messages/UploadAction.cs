/*
 * Send starts receiving a file; Cancel only drops the one in progress.
 */
namespace Common.Client.Messages
{
    public enum UploadAction : byte
    {
        Send,
        Cancel
    }
}
