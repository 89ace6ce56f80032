/*
 * Splits a large payload into fragments for sending, and reads them back. Each fragment carries a
 * 64-character hash text of the whole payload, the payload's total length, its own index, the
 * fragment count, and up to MaxDataLength data bytes. GetRawMessage writes these after the common
 * 6-byte header: the type goes at byte 1 and the Int32 message length at bytes 2–5. The static
 * getters read the same fixed offsets back, so writer and readers must change together. GetMessage
 * rebuilds an instance from received bytes, and PartialMessage then gathers the fragments by index
 * into one buffer.
 */
using System;
using System.Text;

namespace Common.Client.Messages
{
    public class FragmentMessage : GenericMessage
    {
        /// <summary>
        /// Largest data size per fragment. PartialMessage also uses it as the stride, so fragment n
        /// lands at n * 1194 in the rebuilt payload.
        /// </summary>
        public const int MaxDataLength = 1194;

        public string Sha256 { get; private set; }
        public int TotalLength { get; private set; }
        public int SequenceNumber { get; private set; }
        public int TotalSequenceNumber { get; private set; }
        public int DataLength { get; private set; }
        public byte[] Data { get; private set; }


        public FragmentMessage(string sha256, int totalLength, int sequenceNumber, int totalSequenceNumber, byte[] data, int length)
        {
            Sha256 = sha256;
            TotalLength = totalLength;
            SequenceNumber = sequenceNumber;
            TotalSequenceNumber = totalSequenceNumber;
            Data = data;
            DataLength = length;
        }

        public override MessageType Type => MessageType.Fragment;

        public override byte[] GetRawMessage()
        {
            // 86 is the 6 header bytes, plus the 64 hash characters at 6–69, plus four Int32
            // fields at 70–85. A full 1194-byte fragment therefore makes a 1280-byte message.
            var rawMessage = new byte[86 + DataLength];
            rawMessage[1] = (byte)MessageType.Fragment;
            // The length written is the whole message, header included, in the machine's byte
            // order.
            Buffer.BlockCopy(BitConverter.GetBytes(rawMessage.Length), 0, rawMessage, 2, 4);
            // Exactly 64 bytes are copied, so Sha256 must encode to at least 64 ASCII bytes; any
            // characters beyond that are not sent.
            Buffer.BlockCopy(Encoding.ASCII.GetBytes(Sha256), 0, rawMessage, 6, 64);
            Buffer.BlockCopy(BitConverter.GetBytes(TotalLength), 0, rawMessage, 70, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, rawMessage, 74, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(TotalSequenceNumber), 0, rawMessage, 78, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(DataLength), 0, rawMessage, 82, 4);
            // Only the first DataLength bytes of Data go out, so Data may be longer than the
            // fragment it holds.
            Buffer.BlockCopy(Data, 0, rawMessage, 86, DataLength);
            return rawMessage;
        }

        /// <summary>
        /// These getters let a caller read one header field from raw bytes without building a
        /// FragmentMessage.
        /// </summary>
        public static string GetSha256(byte[] message)
        {
            return Encoding.ASCII.GetString(message, 6, 64);
        }

        public static int GetTotalLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 70);
        }

        public static int GetSequenceNumber(byte[] message)
        {
            return BitConverter.ToInt32(message, 74);
        }

        public static int GetTotalSequenceNumber(byte[] message)
        {
            return BitConverter.ToInt32(message, 78);
        }

        public static int GetDataLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 82);
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var sha256 = GetSha256(message);
            var totalLength = GetTotalLength(message);
            var sequenceNumber = GetSequenceNumber(message);
            var totalSequenceNumber = GetTotalSequenceNumber(message);
            var dataLength = GetDataLength(message);
            // Rejects a declared data length that is negative or runs past the received bytes,
            // before anything is allocated or copied. For example, a 100-byte message allows at
            // most 14 data bytes.
            if (dataLength < 0 || dataLength > message.Length - 86)
                throw new ArgumentException("dataLength");

            var data = new byte[dataLength];
            Buffer.BlockCopy(message, 86, data, 0, dataLength);
            return new FragmentMessage(sha256, totalLength, sequenceNumber, totalSequenceNumber, data, dataLength);
        }

        public override string ToString()
        {
            return string.Format("[Sha256: {0}, TotalLength: {1}, SequenceNumber: {2}, TotalSequenceNumber: {3}, DataLength: {4} ]", Sha256, TotalLength, SequenceNumber, TotalSequenceNumber, DataLength);
        }
    }
}
