/*
 * Keeps a rolling window of the last 50 measured latencies. When the saved setting is Automatic,
 * the current video quality is stepped down or up from their average. Update adds samples, and
 * TryUpdateVideoQuality reads them and changes quality at most once per five seconds.
 * SetVideoQuality applies a manual choice. A lock guards the current quality for readers, and a
 * short queue of recent downgrades blocks an upgrade back to a quality that was left three times.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Common.Client.Settings;
using Common.Client.Helpers;
using Common.Client.Messages;
using log4net;

namespace Common.Client.Models
{
    public class Latency
    {
        private static readonly ILog log = LogManager.GetLogger("Latency");

        /// <summary>
        /// When true, Update drops samples; ResetAverageLatency sets it back to false.
        /// </summary>
        internal bool doNotUpdate = false;

        private const int MinLatencyToDowngradeQuality = 250;
        private const int MaxLatencyToUpgradeQuality = 100;
        /// <summary>
        /// Window size; TryUpdateVideoQuality acts only once at least 49 samples are present.
        /// </summary>
        private const int MaxLatencyValueSaved = 50;

        private const int MinTimeBeforeDowngrade = 5;
        private const int MinTimeBeforeUpgrade = 5;
        /// <summary>
        /// Seconds during which an upgrade to a repeatedly abandoned quality stays blocked.
        /// </summary>
        private const int BlockTimeBeforeUpgrade = 900;

        public VideoQualityMessage.VideoQuality CurrentVideoQuality
        {
            get
            {
                lock (lockVideoQuality)
                {
                    return currentVideoQuality;
                }
            }
        }

        private readonly ConcurrentQueue<double> latencyValuesQueue = new ConcurrentQueue<double>();

        private DateTime lastVideoQualityAdjustmentTime = DateTime.MinValue;
        private readonly ConcurrentQueue<VideoQualityMessage.VideoQuality> videoQualityDowngradeQueue = new ConcurrentQueue<VideoQualityMessage.VideoQuality>();
        private readonly object lockVideoQuality = new object();

        // By default viewer uses global settings
        private VideoQualityMessage.VideoQuality currentVideoQuality = VideoQualityMessage.VideoQuality.Uninitialized;

        public Latency()
        {
            // Applies the saved setting without writing it back, since it was just read from
            // there.
            SetVideoQuality(GlobalSettings.VideoQuality,false);
        }

        public double GetAverageLatency()
        {
            // Returns 0 instead of throwing when there are no samples.
            return latencyValuesQueue.IsEmpty ? 0 : latencyValuesQueue.Average();
        }

        public void Update(DateTime sentTime)
        {
            if (doNotUpdate)
            {
                return;
            }

            // use UTC now date time
            double latency = (DateTime.UtcNow - sentTime).TotalMilliseconds;
            // Adds the network clock offset, then clamps negatives to 0: a sample sent 120 ms ago
            // with an offset of -30 ms counts as 90 ms.
            latency += NetworkTimeHelper.TimeOffsetInMs;
            if (latency < 0)
            {
                latency = 0;
            }

            // Drops the oldest sample first, so the queue holds at most 50.
            if (latencyValuesQueue.Count >= MaxLatencyValueSaved)
            {
                latencyValuesQueue.TryDequeue(out _);
            }

            latencyValuesQueue.Enqueue(latency);
        }

        public void SetVideoQuality(VideoQualityMessage.VideoQuality videoQuality, bool saveSettings = true)
        {
            // Passing false changes only the live quality, as the constructor does.
            if (saveSettings)
            {
                GlobalSettings.VideoQuality = videoQuality;
            }

            lock (lockVideoQuality)
            {
                // Automatic is stored as VeryHigh, so the current quality is never Automatic and
                // choosing Automatic always restarts from VeryHigh.
                if (currentVideoQuality != videoQuality)
                {
                    // use very high as initial value when trying automatic
                    currentVideoQuality = videoQuality;
                    if (VideoQualityMessage.VideoQuality.Automatic.Equals(videoQuality))
                    {
                        currentVideoQuality = VideoQualityMessage.VideoQuality.VeryHigh;
                    }
                }
            }
        }

        internal bool TryUpdateVideoQuality(out VideoQualityMessage.VideoQuality updatedVideoQuality)
        {
            // Starts as the current quality, so callers get it unchanged whenever false is
            // returned.
            updatedVideoQuality = currentVideoQuality;

            // Only case to update video quality is when global settings is set to automatic
            if (!VideoQualityMessage.VideoQuality.Automatic.Equals(GlobalSettings.VideoQuality) || latencyValuesQueue.Count < MaxLatencyValueSaved - 1)
            {
                return false;
            }

            // Averages between 100 and 250 ms change nothing.
            double averageLatency = latencyValuesQueue.Average();

            // Above 250 ms, the step count passed on is the average divided by 250 and truncated,
            // so 600 ms asks for 2 steps lower; at least five seconds must have passed since the
            // last change.
            if (averageLatency > MinLatencyToDowngradeQuality && ((DateTime.UtcNow - lastVideoQualityAdjustmentTime) > TimeSpan.FromSeconds(MinTimeBeforeDowngrade)))
            {
                // Computing the lowest video quality to get a simili-video with the current latency
                updatedVideoQuality = VideoQualityHelper.GetLowerVideoQuality(currentVideoQuality, (int)(averageLatency / MinLatencyToDowngradeQuality));

                if (updatedVideoQuality != currentVideoQuality)
                {
                    // if queue contains too much changes of downgrades in a certain period, throttle the number of removes per certain amount of time
                    if (videoQualityDowngradeQueue.Count >= 3)
                    {
                        videoQualityDowngradeQueue.TryDequeue(out _);
                    }

                    // Records the quality being left and keeps only the last three; the upgrade
                    // branch counts these entries.
                    videoQualityDowngradeQueue.Enqueue(currentVideoQuality);

                    log.Debug($"Try downgrading video quality from {currentVideoQuality} to" +
                              $" {updatedVideoQuality} (cause latency {averageLatency:0}ms > {MinLatencyToDowngradeQuality:0}ms" +
                              $" since the last {MinTimeBeforeDowngrade}s)");

                    lock (lockVideoQuality)
                    {
                        currentVideoQuality = updatedVideoQuality;
                    }

                    // Both branches restart the five-second wait from this moment.
                    lastVideoQualityAdjustmentTime = DateTime.UtcNow;

                    return true;
                }
            }
            else if (averageLatency < MaxLatencyToUpgradeQuality && ((DateTime.UtcNow - lastVideoQualityAdjustmentTime) > TimeSpan.FromSeconds(MinTimeBeforeUpgrade)))
            {
                updatedVideoQuality = VideoQualityHelper.GetHigherVideoQuality(currentVideoQuality);

                if (updatedVideoQuality != currentVideoQuality)
                {
                    // If the target quality was left in all three recorded downgrades and the last
                    // change is under 900 seconds old, the upgrade is refused and false is
                    // returned.
                    var upgradedVideoQuality = updatedVideoQuality;
                    // do not increase video quality if the difference was downgraded a certain amount of number of times
                    if (videoQualityDowngradeQueue.Where(q => q == upgradedVideoQuality).Count() >= 3 && ((DateTime.UtcNow - lastVideoQualityAdjustmentTime) < TimeSpan.FromSeconds(BlockTimeBeforeUpgrade)))
                    {
                        return false;
                    }
                    log.Debug($"Try upgrading video quality from {currentVideoQuality} to {updatedVideoQuality}" +
                        $" (cause latency {averageLatency:0}ms < {MaxLatencyToUpgradeQuality:0}ms since the last {MinTimeBeforeUpgrade}s)");

                    lock (lockVideoQuality)
                    {
                        currentVideoQuality = updatedVideoQuality;
                    }

                    lastVideoQualityAdjustmentTime = DateTime.UtcNow;

                    return true;
                }
            }

            return false;
        }

        internal void ResetAverageLatency()
        {
            // Clears the window, so the next decision waits for 49 fresh samples.
            doNotUpdate = false;
            while (latencyValuesQueue.TryDequeue(out _)) ;
        }
    }
}
