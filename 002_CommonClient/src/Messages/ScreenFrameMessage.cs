using System;

namespace Common.Client.Messages
{
    public class ScreenFrameMessage : GenericMessage
    {
        public int FrameLength { get; private set; }
        public DateTime SentTime { get; private set; }
        
        public byte[] Data { get; private set; }

        /// <summary>
        /// If true, the frame is complete (does not need any anterior frame to be displayed), else it is differencial data that can be applied to frames before
        /// </summary>
        public bool IsKeyFrame { get; private set; }

        /// <summary>
        /// Frame id to be applied to. When the frame is applied to something, this frame id replaces it.
        /// </summary>
        public long KeyFrameId { get; set; }

        /// <summary>
        /// Identifier of the frame
        /// </summary>
        public long FrameId { get; set; }

        /// <summary>
        /// If true, the frame has been detected to be unchanged compared to the previous frame, and does not contain the JPEG data anymore.
        /// </summary>
        public bool IsSameAsPrevious { get; private set; }

        public ScreenFrameMessage(int length, long frameId, bool isKeyFrame, long keyFrameId, DateTime sentTime, byte[] data, bool isSameAsPrevious)
        {
            FrameLength = length;
            FrameId = frameId;
            IsKeyFrame = isKeyFrame;
            KeyFrameId = keyFrameId;
            SentTime = sentTime;
            Data = data;
            IsSameAsPrevious = isSameAsPrevious;
        }

        public override MessageType Type => MessageType.ScreenFrame;

        /// <summary>
        /// Layout: 6-13 frame id, 14 key-frame flag, 15-22 key frame id, 23-30 sent time ticks, 31
        /// same-as-previous flag, then the data. The fixed fields take 32 bytes, so a 1000-byte
        /// frame gives a length of 1032.
        /// </summary>
        public override byte[] GetRawMessage()
        {
            var sentTimeTicksBytes = BitConverter.GetBytes(SentTime.Ticks);
            var length = 32 + FrameLength;
            var rawMessage = new byte[length];
            rawMessage[1] = (byte)MessageType.ScreenFrame;
            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(FrameId), 0, rawMessage, 2 + 4, 8);
            rawMessage[2 + 4 + 8] = IsKeyFrame ? (byte)1 : (byte)0;
            Buffer.BlockCopy(BitConverter.GetBytes(KeyFrameId), 0, rawMessage, 2 + 4 + 8 + 1, 8);
            Buffer.BlockCopy(sentTimeTicksBytes, 0, rawMessage, 2 + 4 + 8 + 1 + 8, 8);
            rawMessage[2 + 4 + 8 + 1 + 8 + 8] = IsSameAsPrevious ? (byte)1 : (byte)0;
            // Data must hold at least FrameLength bytes.
            Buffer.BlockCopy(Data, 0, rawMessage, 2 + 4 + 8 + 1 + 8 + 8 + 1, FrameLength);
            return rawMessage;
        }

        public static int GetFrameLength(byte[] message)
        {
            // Derived from the header length field, not from the buffer size.
            return BitConverter.ToInt32(message, 2) - 32;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            var frameLength = GetFrameLength(message);
            // Rejects a header length below 32, or one that claims more bytes than the buffer
            // holds.
            if (frameLength < 0 || frameLength > message.Length - 32)
                throw new ArgumentException("frameLength");

            var data = new byte[frameLength];

            var frameId = BitConverter.ToInt64(message, 2 + 4);
            var isKeyFrame = message[2 + 4 + 8] == 1;
            var keyFrameId = BitConverter.ToInt64(message, 2 + 4 + 8 + 1);
            var sentTimeTicks = BitConverter.ToInt64(message, 2 + 4 + 8 + 1 + 8);
            var isSameAsPrevious = message[2 + 4 + 8 + 1 + 8 + 8] == 1;

            Buffer.BlockCopy(message, 2 + 4 + 8 + 1 + 8 + 8 + 1, data, 0, frameLength);
            // Only ticks are carried, so the decoded DateTime has Kind Unspecified whatever the
            // sender's Kind was.
            var sentTime = new DateTime(sentTimeTicks);
            return new ScreenFrameMessage(frameLength, frameId, isKeyFrame, keyFrameId, sentTime, data, isSameAsPrevious);
        }
    }
}
