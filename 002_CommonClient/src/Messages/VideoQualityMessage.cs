/*
 * Carries a single 16-bit video quality value; GetRawMessage and GetMessage write and read that
 * value at byte 6.
 */
using System;

namespace Common.Client.Messages
{
    public class VideoQualityMessage : GenericMessage
    {
        public enum VideoQuality : short
        {
            Uninitialized = -1,
            Automatic = 0,
            VeryLow = 40,
            Low = 55,
            Medium = 70,
            High = 85,
            VeryHigh = 100
        }

        public VideoQuality Quality { get; private set; }

        public VideoQualityMessage(VideoQuality quality)
        {
            Quality = quality;
        }

        public override MessageType Type { get { return MessageType.VideoQuality; } }

        public override byte[] GetRawMessage()
        {
            // content is only composed of the video quality, represented by a Int16
            int length = 2 + 2 + 4;
            // The message is 8 bytes: byte 1 holds the type, bytes 2 to 5 the total length, and
            // bytes 6 and 7 the quality.
            byte[] rawMessage = new byte[length];

            rawMessage[1] = Convert.ToByte(MessageType.VideoQuality);

            Buffer.BlockCopy(BitConverter.GetBytes(length), 0, rawMessage, 2, 4);

            Buffer.BlockCopy(BitConverter.GetBytes(Convert.ToInt16(Quality)), 0, rawMessage, 6, 2);

            return rawMessage;
        }

        public static GenericMessage GetMessage(byte[] message)
        {
            // Any Int16 is cast to the enum without checking it is a defined member.
            var quality = (VideoQuality)BitConverter.ToInt16(message, 6);
            return new VideoQualityMessage(quality);
        }
    }
}
