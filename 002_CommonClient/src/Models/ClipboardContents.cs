using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using Common;
using Common.Client.Helpers;
using Common.Client.Messages;

namespace Common.Client.Models
{
    /// <summary>
    /// Contains all the clipboard content for 1 message id (so for the same copy event)
    /// </summary>
    public class ClipboardContents
    {
        public Guid Id;
        public Guid SenderId;

        public int TotalSequenceNumber;


        /// <summary>
        /// The contents of the clipboard - multiple formats may be included
        /// </summary>
        public ConcurrentDictionary<ClipboardContentType, ClipboardContent> Contents = new ConcurrentDictionary<ClipboardContentType, ClipboardContent>();

        public ClipboardContents(){ }


        /// <summary>
        /// Build a ClipboardContents with a single format ClipboardContent
        /// </summary>
        /// <param name="content"></param>
        public ClipboardContents(ClipboardContent content)
        {
            Id = content.Id;
            SenderId = content.SenderId;
            TotalSequenceNumber = content.TotalSequenceNumber;
            // Only one content per type. A second content of the same type is ignored.
            Contents.TryAdd(content.Type, content);
        }

        /// <summary>
        /// Gets if the contents is fully restored
        /// In case the object is not defined yet, we return that we cannot restore it
        /// </summary>
        internal bool IsRestored
        {
            get
            {
                if (Contents.Count > 0)
                {
                    // True only when the per-content totals add up to the message total and each
                    // content is complete. A format whose first fragment has not arrived keeps
                    // this false.
                    return Contents.Sum(a => a.Value.ContentTotalSequenceNumber) == TotalSequenceNumber && Contents.All(kvp => kvp.Value.IsRestored);
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the restoration progression in percent
        /// </summary>
        internal float PercentProgression
        {
            get
            {
                if (Contents.Count == 0)
                {
                    return 0;
                }

                // Example: 3 of 8 fragments restored gives floor(37.5) = 37. With contents present
                // but a total of 0, the float division yields NaN or infinity, not 0.
                return (float)Math.Floor(Contents.Sum(kvp => kvp.Value.CurrentSequenceRestoredNumber) / (float)TotalSequenceNumber * 100);
            }
        }

        /// <summary>
        /// Stores the total restored number of fragments packages
        /// </summary>
        internal void UpdateTotalSequenceNumber()
        {
            // Each content gets the message-wide total, which its fragments carry and the receiver
            // compares. This must run after every content's count is final.
            TotalSequenceNumber = Contents.Sum(kvp => kvp.Value.ContentTotalSequenceNumber);

            foreach (var kvp in Contents)
            {
                kvp.Value.TotalSequenceNumber = TotalSequenceNumber;
            }
        }

        /// <summary>
        /// Gets fragments messages to send
        /// Fragments are small packets for raw data to send in order to cumulate total size to send to 65,507 bytes
        /// Quote : The maximum theoretical size of a UDP packet is 65,507 bytes
        /// Ref: http://en.wikipedia.org/wiki/User_Datagram_Protocol
        /// </summary>
        /// <returns></returns>
        internal IEnumerable<ClipboardFragmentMessage> GetFragmentMessages()
        {
            // ConcurrentDictionary gives no defined order. Each fragment carries its content id
            // and type, so the receiver does not depend on the order.
            foreach (var content in Contents.Values)
            {
                foreach (var clipboardFragmentMessage in content.GetFragmentMessages())
                {
                    yield return clipboardFragmentMessage;
                }
            }
        }

        /// <summary>
        /// Do some checks and update fields to prepare the transfer
        /// </summary>
        internal void PrepareForTransfer(FileUploadHelper fileUploadHelper)
        {
            foreach (var content in Contents.Values)
            {
                // Contents without a file are skipped and keep their previous counts.
                if (!File.Exists(content.ContentFilePath))
                {
                    continue;
                }

                switch (content.Type)
                {
                    case ClipboardContentType.Text:
                    case ClipboardContentType.Bitmap:
                    case ClipboardContentType.TIFF:
                        content.Length = new FileInfo(content.ContentFilePath).Length;
                        // Example: Length 0 gives 0 fragments, and MaxDataLength + 1 bytes gives
                        // 2.
                        content.ContentTotalSequenceNumber = (int)Math.Ceiling(content.Length / (float)ClipboardFragmentMessage.MaxDataLength);
                        break;
                    case ClipboardContentType.FileDropList:
                        // An earlier request already put the listed files in an archive.
                        if (content.ContentTotalSequenceNumber > 0)
                        {
                            break;
                        }

                        // The file holds a UTF-16, comma-separated path list. A path containing a
                        // comma is split into two entries.
                        var files = System.Text.Encoding.Unicode.GetString(File.ReadAllBytes(content.ContentFilePath));
                        if (string.IsNullOrEmpty(files))
                        {
                            Console.WriteLine("Cannot generate fragment for clipboard content with files as file paths is null or empty");
                            break;
                        }

                        var filePaths = files.Split(',').ToList();

                        foreach (var filePath in filePaths)
                        {
                            // Missing paths are only logged. Archiving is still attempted with the
                            // full list.
                            if (!File.Exists(filePath) && !Directory.Exists(filePath))
                            {
                                Console.WriteLine("File/Folder [path: {0}] does not exist", filePath);
                            }
                        }

                        string outputPackedFilesPath;
                        // On failure ContentTotalSequenceNumber stays 0, so this content sends no
                        // fragments and adds nothing to the total.
                        if (!fileUploadHelper.TryArchive(filePaths, out outputPackedFilesPath))
                        {
                            Console.WriteLine("Failed to archive paths: [{0}]", files);
                            break;
                        }

                        var fi = new FileInfo(outputPackedFilesPath);
                        // From here the content points at the archive, and its nonzero count makes
                        // later calls skip archiving.
                        content.ContentFilePath = outputPackedFilesPath;
                        content.Length = fi.Length;
                        content.ContentTotalSequenceNumber = (int)Math.Ceiling(content.Length / (float)ClipboardFragmentMessage.MaxDataLength);
                        break;
                }
            }

            // Totals are recomputed even when every content was skipped.
            UpdateTotalSequenceNumber();
        }
    }
}
