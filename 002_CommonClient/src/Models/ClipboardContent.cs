using System;
using System.IO;
using Common.Client.Extensions;
using Common.Client.Helpers;
using Common.Client.Messages;

namespace Common.Client.Models
{
    /// <summary>
    /// Contains the clipboard content to transmit
    /// </summary>
    public class ClipboardContent
    {
        /// <summary>
        /// The content type of the element
        /// </summary>
        public ClipboardContentType Type;

        /// <summary>
        /// The id of the content
        /// </summary>
        public Guid Id;

        /// <summary>
        /// Total sequence number of the message
        /// </summary>
        public int TotalSequenceNumber;

        /// <summary>
        /// The total length of the content (file/bitmap/...)
        /// </summary>
        public long Length;

        /// <summary>
        /// The current part of the data restored
        /// </summary>
        public int CurrentSequenceRestoredNumber;

        /// <summary>
        /// Total sequence number of the content
        /// </summary>
        public int ContentTotalSequenceNumber;

        /// <summary>
        /// Raw data of the content
        /// </summary>
        internal byte[] Data;

        /// <summary>
        /// The data to transmit
        /// </summary>
        internal Stream DataStream;

        /// <summary>
        /// Path to the physical file
        /// </summary>
        internal string ContentFilePath;

        /// <summary>
        /// Gets if the content is fully restored
        /// </summary>
        internal bool IsRestored => ContentTotalSequenceNumber == CurrentSequenceRestoredNumber;

        /// <summary>
        /// The peer id of the concerning message (sender)
        /// </summary>
        public Guid SenderId = Guid.Empty;

        /// <summary>
        /// Constructs a ClipboardContent object from its raw data (usually called when we send data)
        /// </summary>
        /// <param name="id"></param>
        /// <param name="contentFilePath"></param>
        /// <param name="type"></param>
        internal ClipboardContent(Guid id, string contentFilePath, ClipboardContentType type)
        {
            Id = id;
            Type = type;
            ContentFilePath = contentFilePath;

            // A missing file leaves Length at 0. ContentTotalSequenceNumber is always 0 here;
            // PrepareForTransfer sets it before fragments can be produced.
            if (!File.Exists(contentFilePath))
            {
                return;
            }

            // Compute length of the content
            FileInfo fi = new FileInfo(contentFilePath);
            Length = fi.Length;
        }

        /// <summary>
        /// Constructs a ClipboardContent object from ClipboardFragmentMessage pieces of information (usually called when we receive data)
        /// </summary>
        /// <param name="clipboardFragmentMessage"></param>
        internal ClipboardContent(ClipboardFragmentMessage clipboardFragmentMessage)
        {
            Id = clipboardFragmentMessage.ContentId;
            SenderId = clipboardFragmentMessage.RequestId;
            TotalSequenceNumber = clipboardFragmentMessage.TotalSequenceNumber;
            ContentTotalSequenceNumber = clipboardFragmentMessage.ContentTotalSequenceNumber;
            Length = clipboardFragmentMessage.ContentLength;
            Type = clipboardFragmentMessage.ContentType;

            // Create a temporary file to restore to
            var tempFile = Path.GetTempFileName();
            // GetTempFileName already created an empty file. For file lists only the suffixed name
            // is used, so the unsuffixed file is removed rather than left behind.
            if (Type.Equals(ClipboardContentType.FileDropList))
            {
                File.Delete(tempFile);
                tempFile += "#RS.tar.gz";
            }
            ContentFilePath = tempFile;

            DataStream = new FileStream(ContentFilePath, FileMode.OpenOrCreate, FileAccess.Write);
            // Writing one byte at offset Length - 1 grows the file to its full size up front.
            // Later fragments can then be written at any offset, in any arrival order.
            if (Length > 0)
            {
                // Allocate required space to store file
                // Ref: https://stackoverflow.com/questions/1261171/how-can-i-speed-up-filestream-when-using-the-filestream-constructor-twice
                DataStream.Seek(Math.Max(0, Length - 1), SeekOrigin.Begin);
                DataStream.WriteByte(0);
            }

            // The first fragment is written here and counted. Passing it to Restore again would
            // count it twice.
            Restore(clipboardFragmentMessage);
        }

        /// <summary>
        /// Restores a ClipboardFragmentMessage as content in the DataStream
        /// </summary>
        /// <param name="clipboardFragmentMessage"></param>
        /// <exception cref="InvalidOperationException"></exception>
        internal void Restore(ClipboardFragmentMessage clipboardFragmentMessage)
        {
            // Every header field must match what the first fragment set. A mismatch throws before
            // anything is written.
            if (Length != clipboardFragmentMessage.ContentLength ||
                ContentTotalSequenceNumber != clipboardFragmentMessage.ContentTotalSequenceNumber ||
                Id != clipboardFragmentMessage.ContentId ||
                SenderId != clipboardFragmentMessage.RequestId ||
                TotalSequenceNumber != clipboardFragmentMessage.TotalSequenceNumber ||
                Type != clipboardFragmentMessage.ContentType)
            {
                throw new InvalidOperationException("This fragment isn't for this message!");
            }

            // DataStream is null once the expected number of fragments has been written. Any
            // further fragment throws.
            if (DataStream == null)
            {
                throw new InvalidOperationException("This content is already fully restored!");
            }

            // Multiplied as long so the offset does not overflow int for large contents. It is
            // used only after the bounds check below.
            long position = (long)clipboardFragmentMessage.SequenceNumber * ClipboardFragmentMessage.MaxDataLength;
            // The fragment must lie fully inside the preallocated Length. A fragment ending
            // exactly at Length is accepted.
            if (clipboardFragmentMessage.SequenceNumber < 0 ||
                clipboardFragmentMessage.SequenceNumber >= ContentTotalSequenceNumber ||
                clipboardFragmentMessage.SequenceData == null ||
                clipboardFragmentMessage.SequenceLength < 0 ||
                clipboardFragmentMessage.SequenceLength > clipboardFragmentMessage.SequenceData.Length ||
                position + clipboardFragmentMessage.SequenceLength > Length)
            {
                throw new InvalidOperationException("This fragment is out of the content bounds!");
            }

            DataStream.Position = position;
            DataStream.Write(clipboardFragmentMessage.SequenceData, 0, clipboardFragmentMessage.SequenceLength);

            // Release resource when we finished restoring data
            if (CurrentSequenceRestoredNumber.Equals(ContentTotalSequenceNumber - 1))
            {
                DataStream.Close();
                DataStream.Dispose();
                DataStream = null;
            }
            // Incremented after closing, so IsRestored turns true only once the file is closed.
            CurrentSequenceRestoredNumber++;
        }

        /// <summary>
        /// Gets the message fragments of the current clipboard content
        /// </summary>
        /// <returns>Array of ClipboardFragmentMessage</returns>
        internal System.Collections.Generic.IEnumerable<ClipboardFragmentMessage> GetFragmentMessages()
        {
            // Content has been streamed as file and is not ready for fragmenting
            if (!File.Exists(ContentFilePath))
            {
                yield break;
            }

            long currentOffset = 0;
            using (Stream DataStream = new FileStream(ContentFilePath, FileMode.Open, FileAccess.Read))
            {
                long dataLength = DataStream.Length;

                // If PrepareForTransfer did not set ContentTotalSequenceNumber, it is 0 and
                // nothing is yielded.
                for (int sequenceNumber = 0; sequenceNumber < ContentTotalSequenceNumber; sequenceNumber++)
                {
                    var remainingLength = dataLength - currentOffset;
                    // Every fragment is MaxDataLength bytes except the last. Example: a file of
                    // 2.5 × MaxDataLength gives two full fragments and one of half size.
                    int currentPartLength = (int)(remainingLength < ClipboardFragmentMessage.MaxDataLength ? remainingLength : ClipboardFragmentMessage.MaxDataLength);
                    byte[] currentPart = new byte[currentPartLength];
                    DataStream.Read(currentPart, 0, currentPartLength);
                    // dataLength comes from the file as read now. The receiver checks every later
                    // fragment against this value.
                    yield return new ClipboardFragmentMessage(Id, TotalSequenceNumber, Type, dataLength, sequenceNumber, ContentTotalSequenceNumber, currentPartLength, currentPart);
                    currentOffset += currentPartLength;
                }
            }
        }
    }
}
