/*
 * Reassembles one payload from FragmentMessage pieces. The first fragment fixes the hash, total
 * length and fragment count and allocates the buffer. Each later fragment must repeat those three
 * values and is copied to sequenceNumber * MaxDataLength. Distinct indexes are counted, and once
 * every index has arrived IsRestored turns true. Verify may only be called after that: it hashes
 * the buffer and compares the result with the carried hash text.
 */
using Common.Client.Helpers;
using System;
using System.Collections.Generic;

namespace Common.Client.Messages
{
    internal class PartialMessage
    {
        private int Length;
        /// <summary>
        /// Counts distinct fragment indexes seen, not calls to Restore.
        /// </summary>
        private int CurrentSequenceRestoredNumber;
        private int TotalSequenceNumber;
        private readonly HashSet<int> RestoredSequenceNumbers = new HashSet<int>();
        internal byte[] Data;
        internal string Sha256;

        internal bool IsRestored => TotalSequenceNumber == CurrentSequenceRestoredNumber;

        internal PartialMessage(FragmentMessage fragmentMessage)
        {
            // The total length must fit in the announced number of fragments. The product is taken
            // as long so a large count cannot overflow Int32. For example, 3 fragments allow at
            // most 3582 bytes.
            if (fragmentMessage.TotalSequenceNumber <= 0
                || fragmentMessage.TotalLength < 0
                || fragmentMessage.TotalLength > (long)fragmentMessage.TotalSequenceNumber * FragmentMessage.MaxDataLength)
            {
                throw new InvalidOperationException("This fragment has inconsistent lengths!");
            }

            TotalSequenceNumber = fragmentMessage.TotalSequenceNumber;
            Sha256 = fragmentMessage.Sha256;
            Length = fragmentMessage.TotalLength;
            Data = new byte[Length];
            Restore(fragmentMessage);
        }

        internal void Restore(FragmentMessage fragmentMessage)
        {
            if (!Sha256.Equals(fragmentMessage.Sha256) || Length != fragmentMessage.TotalLength || TotalSequenceNumber != fragmentMessage.TotalSequenceNumber)
            {
                throw new InvalidOperationException("This fragment isn't for this message!");
            }

            var sequenceNumber = fragmentMessage.SequenceNumber;
            var dataLength = fragmentMessage.DataLength;
            // Once every index is in, any further fragment is refused. The remaining checks keep
            // the copy inside both arrays. For example, with Length 2000, index 1 may carry at
            // most 806 bytes (1194 + 806 = 2000).
            if (CurrentSequenceRestoredNumber >= TotalSequenceNumber
                || sequenceNumber < 0 || sequenceNumber >= TotalSequenceNumber
                || dataLength < 0 || dataLength > FragmentMessage.MaxDataLength
                || fragmentMessage.Data == null || dataLength > fragmentMessage.Data.Length
                || (long)sequenceNumber * FragmentMessage.MaxDataLength + dataLength > Length)
            {
                throw new InvalidOperationException("This fragment doesn't fit in this message!");
            }

            // This stays within Length, because the long check above already bounds it.
            var beginAt = sequenceNumber * FragmentMessage.MaxDataLength;
            // A repeated index overwrites the same slot with the newer bytes.
            Buffer.BlockCopy(fragmentMessage.Data, 0, Data, beginAt, dataLength);
            // A fragment received twice counts once.
            if (RestoredSequenceNumbers.Add(sequenceNumber))
            {
                CurrentSequenceRestoredNumber++;
            }
        }

        internal bool Verify()
        {
            if (!IsRestored)
            {
                throw new InvalidOperationException("Cannot verify this message as it is not restored yet!");
            }

            // Hashes all of Data, which is exactly Length bytes, with
            // SecretHelper.ComputeSha256Hash. The string comparison below is case-sensitive.
            var sha256 = SecretHelper.ComputeSha256Hash(Data);
            return Sha256.Equals(sha256);
        }
    }
}
