using System;
using Common.Client.Messages;

namespace Common.Client.Helpers
{
    public static class VideoQualityHelper
    {
        private static readonly VideoQualityMessage.VideoQuality[] Qualities =
        {
            VideoQualityMessage.VideoQuality.VeryLow,
            VideoQualityMessage.VideoQuality.Low,
            VideoQualityMessage.VideoQuality.Medium,
            VideoQualityMessage.VideoQuality.High,
            VideoQualityMessage.VideoQuality.VeryHigh
        };

        /// <summary>
        /// The quality steps levels below, no lower than VeryLow. Automatic and Uninitialized are
        /// returned as they are.
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetLowerVideoQuality(VideoQualityMessage.VideoQuality quality, int steps = 1)
        {
            var index = Array.IndexOf(Qualities, quality);
            return index < 0 ? quality : Qualities[Math.Max(0, index - steps)];
        }

        /// <summary>
        /// The quality one level above, no higher than VeryHigh.
        /// </summary>
        public static VideoQualityMessage.VideoQuality GetHigherVideoQuality(VideoQualityMessage.VideoQuality quality)
        {
            var index = Array.IndexOf(Qualities, quality);
            return index < 0 ? quality : Qualities[Math.Min(Qualities.Length - 1, index + 1)];
        }
    }
}
