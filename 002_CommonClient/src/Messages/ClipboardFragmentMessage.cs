/*
 * Frames one piece of clipboard content for transfer. GetRawMessage lays out a 63-byte fixed part
 * (common header, two GUIDs, counters, content type and lengths) followed by SequenceLength data
 * bytes. GetMessage reads the same fields at the same offsets, so the two methods must change
 * together. RequestId is the only field settable after construction, and GetMessage restores it
 * through an object initializer because the constructor does not take it.
 */
using Common.Client.Models;
using System;

namespace Common.Client.Messages
{
    public class ClipboardFragmentMessage : GenericMessage
    {
        /// <summary>
        /// Largest data payload per fragment. With the 63-byte fixed part, a full fragment is 65476
        /// bytes.
        /// </summary>
        public const int MaxDataLength = 65413;

        /// <summary>
        /// Defaults to Guid.Empty, which is what gets sent when no caller assigns it.
        /// </summary>
        public Guid RequestId { get; set; } = Guid.Empty;
        public Guid ContentId { get; private set; }
        public int TotalSequenceNumber { get; private set; }
        public ClipboardContentType ContentType { get; private set; }
        public long ContentLength { get; private set; }
        public int SequenceNumber { get; private set; }
        public int ContentTotalSequenceNumber { get; private set; }
        public int SequenceLength { get; private set; }
        public byte[] SequenceData { get; private set; }

        public ClipboardFragmentMessage(Guid contentId, int totalSequenceNumber, ClipboardContentType contentType, long contentLength,
            int sequenceNumber, int contentTotalSequenceNumber, int sequenceLength, byte[] sequenceData)
        {
            ContentId = contentId;
            TotalSequenceNumber = totalSequenceNumber;
            ContentType = contentType;
            ContentLength = contentLength;
            SequenceNumber = sequenceNumber;
            ContentTotalSequenceNumber = contentTotalSequenceNumber;
            SequenceLength = sequenceLength;
            // SequenceData is stored as given. GetRawMessage copies SequenceLength bytes from it,
            // so it must hold at least that many.
            SequenceData = sequenceData;
        }

        public override MessageType Type { get { return MessageType.ClipboardFragment; } }

        public override byte[] GetRawMessage()
        {
            // 6 header + 16 RequestId + 16 ContentId + 4 + 1 + 8 + 4 + 4 + 4 makes 63 fixed bytes;
            // for example, 1000 data bytes give a 1063-byte frame.
            var length = 6 + 16 + 16 + 4 + 1 + 8 + 4 + 4 + 4 + SequenceLength;
            var message = new byte[length];

            // Opcode
            message[0] = 0;
            message[1] = (byte)MessageType.ClipboardFragment;

            // Length
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, message, 2, 4);

            // Running write offset. Each field advances it by its size, so a field inserted here
            // shifts every later offset and must be mirrored in GetMessage.
            int indexPosition = 6;

            // Request Id
            Buffer.BlockCopy(RequestId.ToByteArray(), 0, message, indexPosition, 16);
            indexPosition += 16;

            // Content Id
            Buffer.BlockCopy(ContentId.ToByteArray(), 0, message, indexPosition, 16);
            indexPosition += 16;

            // Total Sequence Number
            Buffer.BlockCopy(BitConverter.GetBytes(TotalSequenceNumber), 0, message, indexPosition, 4);
            indexPosition += 4;

            // Content Type
            message[indexPosition] = (byte)ContentType;
            indexPosition++;

            // Content Length
            Buffer.BlockCopy(BitConverter.GetBytes(ContentLength), 0, message, indexPosition, 8);
            indexPosition += 8;

            // Sequence Number
            Buffer.BlockCopy(BitConverter.GetBytes(SequenceNumber), 0, message, indexPosition, 4);
            indexPosition += 4;

            // Content Total Sequence Number
            Buffer.BlockCopy(BitConverter.GetBytes(ContentTotalSequenceNumber), 0, message, indexPosition, 4);
            indexPosition += 4;

            // Sequence Length
            Buffer.BlockCopy(BitConverter.GetBytes(SequenceLength), 0, message, indexPosition, 4);
            indexPosition += 4;

            // Sequence Data
            Buffer.BlockCopy(SequenceData, 0, message, indexPosition, SequenceLength);

            return message;
        }

        /// <summary>
        /// Expects a complete frame starting at the common header. A frame shorter than the 63-byte
        /// fixed part makes the reads below throw.
        /// </summary>
        public static GenericMessage GetMessage(byte[] message)
        {
            int indexPosition = 6;

            byte[] RequestIdArray = new byte[16];
            Buffer.BlockCopy(message, indexPosition, RequestIdArray, 0, 16);
            // Guid(byte[]) reverses ToByteArray, so the id comes back unchanged.
            var requestId = new Guid(RequestIdArray);
            indexPosition += 16;

            byte[] ContentIdArray = new byte[16];
            Buffer.BlockCopy(message, indexPosition, ContentIdArray, 0, 16);
            var contentId = new Guid(ContentIdArray);
            indexPosition += 16;

            // Integers are read with BitConverter in the machine's byte order, matching how
            // GetRawMessage wrote them with GetBytes.
            int totalSequenceNumber = BitConverter.ToInt32(message, indexPosition);
            indexPosition += 4;

            ClipboardContentType contentType = (ClipboardContentType)message[indexPosition];
            indexPosition++;

            var contentLength = BitConverter.ToInt64(message, indexPosition);
            indexPosition += 8;

            int sequenceNumber = BitConverter.ToInt32(message, indexPosition);
            indexPosition += 4;

            int contentTotalSequenceNumber = BitConverter.ToInt32(message, indexPosition);
            indexPosition += 4;

            int sequenceLength = BitConverter.ToInt32(message, indexPosition);
            indexPosition += 4;

            // Rejects a negative length, or one larger than the bytes left after the 63-byte fixed
            // part, before allocating; for example, a 1063-byte frame allows at most 1000.
            if (sequenceLength < 0 || sequenceLength > message.Length - indexPosition)
                throw new ArgumentException("sequenceLength");

            var sequenceData = new byte[sequenceLength];
            Buffer.BlockCopy(message, indexPosition, sequenceData, 0, sequenceLength);

            return new ClipboardFragmentMessage(contentId,  totalSequenceNumber, contentType, contentLength, sequenceNumber,
                contentTotalSequenceNumber, sequenceLength, sequenceData)
            {
                RequestId = requestId
            };
        }
    }
}
