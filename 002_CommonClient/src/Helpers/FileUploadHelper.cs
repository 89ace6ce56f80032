using Common.Client.Messages;
using System;
using System.IO;
using System.Collections.Generic;

namespace Common.Client.Helpers
{
    /// <summary>
    /// Platform-specific archive, path and upload helpers. Only the shared formatting and upload
    /// logic is shown here.
    /// </summary>
    public abstract class FileUploadHelper
    {
        public const string ArchiveRSExtension = "#RS.tar.gz"; // do not change this value once service has been released

        public delegate void ErrorLogger(string content, Exception e);

        public abstract string GetFileUploadDestinationFilePath(Client.Models.ConnectionInfo.ConnectionRole currentRole, string targetFileName, bool isForClipboard = false);

        /// <summary>
        /// Try to compress a folder with its content
        /// </summary>
        /// <param name="folderPath"></param>
        /// <param name="archivePath"></param>
        /// <returns></returns>
        public abstract bool TryArchiveFolder(string folderPath, out string archivePath);

        /// <summary>
        /// Extract gzip archive
        /// </summary>
        /// <param name="archivePath"></param>
        /// <param name="extractDestinationPath">This folder must exist</param>
        /// <returns></returns>
        public abstract bool TryExtract(string archivePath, string extractDestinationPath);

        /// <summary>
        /// Create a gzip archive with multiple files (it is not possible to directly create a zip archive with a
        /// command as we currently do with .tar.gz)
        /// </summary>
        /// <param name="paths"></param>
        /// <param name="archivePath"></param>
        /// <returns></returns>
        public abstract bool TryArchive(List<string> paths, out string archivePath);

        /// <summary>
        /// Convert bytes into smallest unit
        /// Logic was copy from https://github.com/PowerShell/PowerShell/blob/b382aff37a8cf9f2e5eb1fb9a7f72b88499a4510/src/Microsoft.PowerShell.Commands.Utility/commands/utility/FormatAndOutput/common/FileSystemProviderFormatAndOutput.format.ps1xml#L913
        /// </summary>
        /// <param name="length"></param>
        /// <returns></returns>
        public virtual string StrFormatByteSize(long length)
        {
            // Storage sizes (power of 1024)
            const long _1KB = 1024;
            // Binary thresholds, unlike ConvertHelper, e.g. 1536 gives "1.5 KB" and 500 gives "500
            // B".
            const long _1MB = _1KB * 1024;
            const long _1GB = _1MB * 1024;
            const long _1TB = _1GB * 1024;

            double size = length;
            string unit = "B";
            if (length >= _1TB)
            {
                size = Math.Round(((double)length / _1TB), 2);
                unit = "TB";
            }
            else if (length >= _1GB)
            {
                size = Math.Round(((double)length / _1GB), 2);
                unit = "GB";
            }
            else if (length >= _1MB)
            {
                size = Math.Round(((double)length / _1MB), 2);
                unit = "MB";
            }
            else if (length >= _1KB)
            {
                size = Math.Round(((double)length / _1KB), 2);
                unit = "KB";
            }

            // The double is formatted with the current culture.
            return $"{size} {unit}";
        }

        /// <summary>
        /// Copy pasted file from clipboard
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="networkManager"></param>
        public virtual void SendFileFromClipboard(string filePath, NetworkManager networkManager, ErrorLogger errorLogger)
        {
            try
            {
                FileInfo info = new FileInfo(filePath);
                if (!info.Exists) throw new FileNotFoundException(filePath);

                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    if (fs.Length > Int64.MaxValue)
                    {
                        throw new ApplicationException("cannot upload file " + filePath + " because file size limit exceeded by " + StrFormatByteSize(fs.Length - Int64.MaxValue) + ".");
                    }

                    // The id ties the announce message to its parts. A new Random is drawn on each
                    // call.
                    int id = new Random().Next();

                    // The announce message with the total length goes out before any part.
                    UploadMessage um = new UploadMessage(UploadAction.Send, id, fs.Length, info.Name, true);
                    networkManager.SendMessage(um);

                    byte[] buffer = new byte[UploadFileMessage.MaxFilePartLength];
                    // Rounds up, so a file 2.5 parts long is sent as 3 parts. An empty file sends
                    // only the announce message.
                    int chunks = Convert.ToInt32(Math.Ceiling(fs.Length / (double)UploadFileMessage.MaxFilePartLength));
                    int offset = 0;
                    for (int part = 0; part < chunks; ++part)
                    {
                        int len = fs.Read(buffer, 0, buffer.Length);
                        // Only the bytes read are copied, so the last part is not padded.
                        byte[] holder = new byte[len];
                        Buffer.BlockCopy(buffer, 0, holder, 0, len);
                        // Part numbers start at 1.
                        var ufm = new UploadFileMessage(id, part + 1, holder, len);
                        networkManager.SendMessage(ufm);

                        offset += len;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are reported, not rethrown. Parts already sent stay sent.
                errorLogger($"Failed to send file {filePath} from viewer clipboard", e);
            }
        }
    }
}
