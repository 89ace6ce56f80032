/*
 * Exposes running totals of bytes uploaded and downloaded.
 */
namespace Common.Client.Interfaces
{
    public interface IUploadDownloadInfo
    {
        long NbBytesUploaded { get; }
        long NbBytesDownloaded { get; }
    }
}
