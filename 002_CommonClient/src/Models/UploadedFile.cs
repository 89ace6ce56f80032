/*
 * Reassembles an uploaded file from numbered UploadFileMessage parts. The constructor sizes the
 * part bookkeeping and opens a .pending file next to the destination. AppendData writes each part
 * at its offset and tracks which sequences have arrived; once the byte count reaches Length, it
 * renames the pending file to the destination. Dispose closes the stream and removes the pending
 * file, which discards data only if the upload never finished.
 */
using System;
using System.IO;
using System.Linq;
using Common.Client.Messages;

namespace Common.Client.Models
{
    internal class UploadedFile : IDisposable
    {
        #region Variables & Properties
        public const long MaxFileLength = long.MaxValue;

        internal int UploadId { get; private set; }
        internal string Filename { get; private set; }
        internal long Length { get; private set; }
        internal string DestinationFilePath { get; private set; }

        internal string PendingFilePath => DestinationFilePath + ".pending";

        private readonly int expectedSequences;
        private readonly bool[] receivedSequences;
        private readonly FileStream stream;
        private long currentLength;
        #endregion

        internal UploadedFile(int uploadId, string filename, long length, string destinationFilePath)
        {
            UploadId = uploadId;
            Filename = filename;
            Length = length;
            DestinationFilePath = destinationFilePath;

            currentLength = 0;
            // Allows one sequence per MaxFilePartLength bytes, rounded up, with a minimum of one.
            // A length of 2.5 parts gives 3 sequences, and a length of 0 gives 1.
            expectedSequences = Math.Max(1, Convert.ToInt32(Math.Ceiling(length / (double)UploadFileMessage.MaxFilePartLength)));
            receivedSequences = Enumerable.Repeat(false, expectedSequences).ToArray();


            // Creates the destination folder and removes any leftover pending file, so writing
            // starts from an empty file.
            Directory.CreateDirectory(Path.GetDirectoryName(DestinationFilePath));
            if (File.Exists(PendingFilePath))
            {
                File.Delete(PendingFilePath);
            }

            // FileShare.None keeps anything else from opening the pending file until this stream
            // is closed.
            stream = new FileStream(PendingFilePath, FileMode.Append, FileAccess.Write, FileShare.None);

            // When the expected length is known, the pending file is preallocated to that size.
            // A length of 0 is only used for .tar.gz containers, which are sent all at once.
            if (Length > 0)
            {
                stream.Seek(Math.Max(0, Length - 1), SeekOrigin.Begin);
                stream.WriteByte(0);
            }
        }

        internal bool AppendData(UploadFileMessage message)
        {
            if (!message.UploadId.Equals(UploadId))
            {
                return false;
            }

            // Sequence numbers are 1-based and run from 1 to expectedSequences.
            if (message.SequenceNumber < 1 || message.SequenceNumber > expectedSequences)
            {
                return false;
            }

            // If Length is 0, this is a container file ( = send all data at once): its one part is
            // written and gives the length
            if (Length > 0)
            {
                // Rejects with false, writing nothing, any part that is null, has a negative
                // length, is longer than its buffer or would run past Length.
                if (message.FilePartData == null || message.FilePartLength < 0 ||
                    message.FilePartLength > message.FilePartData.Length)
                {
                    return false;
                }

                // Each part lands at its own offset, so parts may arrive in any order; for
                // example, part 3 starts at 2 × MaxFilePartLength.
                var position = (message.SequenceNumber - 1) * (long)UploadFileMessage.MaxFilePartLength;
                if (position + message.FilePartLength > Length)
                {
                    return false;
                }

                stream.Seek(position, SeekOrigin.Begin);
                stream.Write(message.FilePartData, 0, message.FilePartLength);
            }
            else
            {
                stream.Write(message.FilePartData, 0, message.FilePartLength);
                // With Length 0 there is exactly one sequence, so this single part sets the final
                // length and completes the file at once.
                Length = message.FilePartLength;
            }

            currentLength += message.FilePartLength;

            receivedSequences[message.SequenceNumber - 1] = true;

            if (Length == currentLength)
            {
                // Reaching the byte count while a sequence is still unmarked means the counts
                // disagree, so the method throws instead of finishing.
                if (receivedSequences.Any(s => s == false))
                {
                    throw new Exception("> Failed to download file: missing packets");
                }

                stream.Close();

                // NOTE: if we are receiving an updated RS version package, we should delete the 
                // previous version file beforehand, or file name's version number will not be updated.
                if (File.Exists(DestinationFilePath) && DestinationFilePath.EndsWith("#RS.tar.gz"))
                {
                    File.Delete(DestinationFilePath);                    
                }

                // File.Move fails if the destination already exists, and only #RS.tar.gz
                // destinations are removed beforehand.
                File.Move(PendingFilePath, DestinationFilePath);

                return true;
            }

            // If every sequence is marked but the byte count still differs from Length, the method
            // throws with both sizes.
            if (receivedSequences.All(s => s == true))
            {
                throw new Exception($"> Failed to download file: expected data length ({Length} bytes) is not equals to received data length ({currentLength} bytes)");
            }

            // False is also the result for rejected parts, so callers cannot tell a rejected part
            // from an accepted but unfinished one by the return value.
            return false;
        }
        
        #region IDisposable Support
        private bool disposedValue = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    stream?.Close();
                }

                disposedValue = true;
            }

            // Runs on every call, outside the disposedValue guard. After a completed upload the
            // pending file has already been renamed, and File.Delete on a missing file does not
            // throw.
            File.Delete(PendingFilePath);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
