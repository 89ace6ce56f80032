/*
 * Tests VideoSettings, static state that derives target size, frame rate, bitrate and key-frame
 * interval from the screen size passed to Init and from the chosen quality. It also tests Latency,
 * which moves the automatic quality down or up based on how old recent samples are. The second
 * test changes GlobalSettings.VideoQuality and restores it in finally.
 */
using Common.Client.Messages;
using Common.Client.Models;
using Common.Client.Settings;
using Xunit;
using Quality = Common.Client.Messages.VideoQualityMessage.VideoQuality;

namespace CommonClient.Tests.Jobs
{
    public class VideoTests
    {
        [Fact]
        public void TargetSizeAndRatesFollowTheScreenAndTheQuality()
        {
            // A 2560x1440 screen is scaled to fit 1920x1080, at 24 fps and a bitrate of 8000000.
            VideoSettings.Init(2560, 1440);
            Assert.Equal((1920, 1080), (VideoSettings.TargetWidth, VideoSettings.TargetHeight));
            Assert.Equal(24, VideoSettings.Framerate);
            Assert.Equal(8000000, VideoSettings.Bitrate);
            Assert.Equal(1f, VideoSettings.KeyFrameInterval);

            VideoSettings.EncodingVideoQuality = Quality.Medium;
            // Medium shrinks the fitted size further, 1920 to 1606 and 1080 to 904, keeping the
            // 16:9 shape within rounding.
            Assert.Equal((1606, 904), (VideoSettings.TargetWidth, VideoSettings.TargetHeight));
            Assert.Equal(16, VideoSettings.Framerate);
            Assert.Equal(3, VideoSettings.MouseSmoothRate);
            Assert.Equal(4000000, VideoSettings.Bitrate);

            // Turning HighQuality off lowers the bitrate to 1500000 and raises the key-frame
            // interval from 1 to 2.
            VideoSettings.HighQuality = false;
            Assert.Equal(1500000, VideoSettings.Bitrate);
            Assert.Equal(2f, VideoSettings.KeyFrameInterval);

            // A portrait screen keeps its orientation. Both sides are scaled by 0.8, so 2400
            // becomes 1920 and 1080 becomes 864.
            VideoSettings.Init(1080, 2400);
            Assert.Equal((864, 1920), (VideoSettings.TargetWidth, VideoSettings.TargetHeight));
        }

        [Fact]
        public void AutomaticQualityStepsDownOnHighLatencyAndUpOnLowLatency()
        {
            var previous = GlobalSettings.VideoQuality;
            try
            {
                GlobalSettings.VideoQuality = Quality.Automatic;
                // With the setting on Automatic, a new Latency starts at VeryHigh.
                var slow = new Latency();
                Assert.Equal(Quality.VeryHigh, slow.CurrentVideoQuality);
                // Fifty samples 600 ms old make one update drop the quality from VeryHigh to
                // Medium.
                Feed(slow, 600);
                Assert.True(slow.TryUpdateVideoQuality(out var lower));
                Assert.Equal(Quality.Medium, lower);
                Assert.Equal(Quality.Medium, slow.CurrentVideoQuality);

                var fast = new Latency();
                // Starting from Low with no delay, one update raises the quality to Medium.
                fast.SetVideoQuality(Quality.Low, false);
                Feed(fast, 0);
                Assert.True(fast.TryUpdateVideoQuality(out var higher));
                Assert.Equal(Quality.Medium, higher);

                var tooFewSamples = new Latency();
                // A single sample is too few to act on, so no change is reported.
                tooFewSamples.Update(System.DateTime.UtcNow.AddMilliseconds(-600));
                Assert.False(tooFewSamples.TryUpdateVideoQuality(out _));

                // With a fixed quality, high latency leaves it unchanged.
                GlobalSettings.VideoQuality = Quality.High;
                var manual = new Latency();
                Feed(manual, 600);
                Assert.False(manual.TryUpdateVideoQuality(out _));
                Assert.Equal(Quality.High, manual.CurrentVideoQuality);
            }
            finally
            {
                GlobalSettings.VideoQuality = previous;
            }
        }

        /// <summary>
        /// Records 50 samples, each timestamped the given number of milliseconds before now.
        /// </summary>
        private static void Feed(Latency latency, int milliseconds)
        {
            for (int i = 0; i < 50; i++)
            {
                latency.Update(System.DateTime.UtcNow.AddMilliseconds(-milliseconds));
            }
        }
    }
}
