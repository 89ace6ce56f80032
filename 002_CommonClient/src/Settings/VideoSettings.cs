using System;
using Common.Client.Messages;

namespace Common.Client.Settings
{
    /// <summary>
    /// Stores all video settings
    /// </summary>
    public static class VideoSettings
    {
        private const int DefaultMouseSmoothRate = 5;
        /// <summary>
        /// Init applies this cap to the longer side only.
        /// </summary>
        private const int MaxSupportedVP8WidthHeight = 1920;
        internal const bool DefaultHighQuality = true;
        internal const int DefaultFrameRate = 24;
        internal const int DefaultViewerMousePositionCaptureRate = 24;
        internal const int DefaultSharerMousePositionSendRate = 24;
        internal const VideoQualityMessage.VideoQuality DefaultQuality = VideoQualityMessage.VideoQuality.VeryHigh;

        /// <summary>
        /// Holds the enum's zero value until Init. Bitrate and KeyFrameInterval stay 0 until the
        /// first Reload.
        /// </summary>
        private static VideoQualityMessage.VideoQuality _encodingVideoQuality;
        private static bool _highQuality;

        /// <summary>
        /// Width of the captured image, limited to the maximum supported by the encoder
        /// </summary>
        public static int DefaultTargetWidth;

        /// <summary>
        /// Height of the captured image, limited to the maximum supported by the encoder
        /// </summary>
        public static int DefaultTargetHeight;

        /// <summary>
        /// How many times the mouse will be smoothed per second
        /// </summary>
        public static int MouseSmoothRate { get; private set; } = DefaultMouseSmoothRate;

        /// <summary>
        /// Gets the target encoded image width
        /// </summary>
        public static int TargetWidth { get; private set; } = DefaultTargetWidth;

        /// <summary>
        /// Gets the target capture height
        /// </summary>
        public static int TargetHeight { get; private set; } = DefaultTargetHeight;

        /// <summary>
        /// Gets or sets the image coding framerate; How many images are captured and sent per second
        /// </summary>
        public static int Framerate { get; set; } = DefaultFrameRate;

        /// <summary>
        /// The frequency of mouse position sampling on the client computer
        /// </summary>
        public static int ViewerMousePositionCaptureRate { get; set; } = DefaultViewerMousePositionCaptureRate;

        /// <summary>
        /// The frequency of mouse position sampling on the computer providing screenshare
        /// </summary>
        public static int SharerMousePositionSendRate { get; set; } = DefaultSharerMousePositionSendRate;

        /// <summary>
        /// Video quality to encode. Updates the video settings, based on the overall objective quality
        /// </summary>
        public static VideoQualityMessage.VideoQuality EncodingVideoQuality
        {
            get => _encodingVideoQuality;
            // Every assignment recomputes all derived settings immediately.
            set
            {
                _encodingVideoQuality = value;
                Reload();
            }
        }

        /// <summary>
        /// Turn on or off high quality features lika faster keyframe rate and higher bitrate
        /// </summary>
        public static bool HighQuality
        {
            get => _highQuality;
            set
            {
                _highQuality = value;
                Reload();
            }
        }

        /// <summary>
        /// Gets the keyframe interval in seconds. Time between regular full frame images
        /// </summary>
        public static float KeyFrameInterval { get; private set; }

        /// <summary>
        /// Gets the max bitrate used to encode the video in bits per second
        /// </summary>
        public static int Bitrate { get; private set; }

        /// <summary>
        /// Gets or sets the display name of the screen being shared
        /// </summary>
        public static string DisplayName { get; set; }

        /// <summary>
        /// Initializes the video settings from the size of the captured screen
        /// </summary>
        /// <param name="defaultTargetWidth"></param>
        /// <param name="defaultTargetHeight"></param>
        public static void Init(int defaultTargetWidth, int defaultTargetHeight)
        {
            DefaultTargetWidth = defaultTargetWidth;
            DefaultTargetHeight = defaultTargetHeight;

            // Keep the aspect ratio while limiting the largest side to the encoder maximum
            if (DefaultTargetWidth > MaxSupportedVP8WidthHeight || DefaultTargetHeight > MaxSupportedVP8WidthHeight)
            {
                if (DefaultTargetWidth > DefaultTargetHeight)
                {
                    // The shorter side is computed before the width is overwritten, because it
                    // uses the original width.
                    DefaultTargetHeight = ConvertToIntUpperEven(DefaultTargetHeight * (float)MaxSupportedVP8WidthHeight / DefaultTargetWidth);
                    DefaultTargetWidth = MaxSupportedVP8WidthHeight;
                }
                else
                {
                    DefaultTargetWidth = ConvertToIntUpperEven(DefaultTargetWidth * (float)MaxSupportedVP8WidthHeight / DefaultTargetHeight);
                    DefaultTargetHeight = MaxSupportedVP8WidthHeight;
                }
            }

            // Both setters already reload. The explicit call runs once more with both values in
            // place.
            HighQuality = DefaultHighQuality;
            EncodingVideoQuality = DefaultQuality;
            Reload();
        }

        /// <summary>
        /// Updates the target size, rates and bitrate from the current quality
        /// </summary>
        public static void Reload()
        {
            // The scale is the square root of the quality's numeric value over 10, so 100 keeps
            // the size and 25 halves it. Example: 1920x1080 at 49 gives 1344x756.
            TargetWidth = ConvertToIntUpperEven(DefaultTargetWidth * Math.Sqrt((double)EncodingVideoQuality) / 10d);
            TargetHeight = ConvertToIntUpperEven(DefaultTargetHeight * Math.Sqrt((double)EncodingVideoQuality) / 10d);

            // A quality not listed here leaves the rates from the previous reload unchanged.
            switch (EncodingVideoQuality)
            {
                case VideoQualityMessage.VideoQuality.VeryHigh:
                    ViewerMousePositionCaptureRate = 24;
                    SharerMousePositionSendRate = 24;
                    MouseSmoothRate = 5;
                    Framerate = 24;
                    break;
                case VideoQualityMessage.VideoQuality.High:
                    ViewerMousePositionCaptureRate = 20;
                    SharerMousePositionSendRate = 20;
                    MouseSmoothRate = 4;
                    Framerate = 20;
                    break;
                case VideoQualityMessage.VideoQuality.Medium:
                    ViewerMousePositionCaptureRate = 16;
                    SharerMousePositionSendRate = 16;
                    MouseSmoothRate = 3;
                    Framerate = 16;
                    break;
                case VideoQualityMessage.VideoQuality.Low:
                    ViewerMousePositionCaptureRate = 12;
                    SharerMousePositionSendRate = 12;
                    MouseSmoothRate = 2;
                    Framerate = 12;
                    break;
                case VideoQualityMessage.VideoQuality.VeryLow:
                    ViewerMousePositionCaptureRate = 8;
                    SharerMousePositionSendRate = 8;
                    MouseSmoothRate = 1;
                    Framerate = 8;
                    break;
            }

            // The tier depends on width only. The 960 and 854 tiers give the same values. Example:
            // width 1344 with HighQuality gives 4,000,000 bps. Below 640 it is always 400,000.
            if (TargetWidth >= MaxSupportedVP8WidthHeight)
            {
                Bitrate = (HighQuality ? 8000 : 4000) * 1000;
            }
            else if (TargetWidth >= 1280)
            {
                Bitrate = (HighQuality ? 4000 : 1500) * 1000;
            }
            else if (TargetWidth >= 960)
            {
                Bitrate = (HighQuality ? 1500 : 1200) * 1000;
            }
            else if (TargetWidth >= 854)
            {
                Bitrate = (HighQuality ? 1500 : 1200) * 1000;
            }
            else if (TargetWidth >= 640)
            {
                Bitrate = (HighQuality ? 1200 : 800) * 1000;
            }
            else
            {
                Bitrate = 400000;
            }

            KeyFrameInterval = HighQuality ? 1f : 2f;
        }

        /// <summary>
        /// Truncates a value to an integer and rounds it up to the next even number
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int ConvertToIntUpperEven(double value)
        {
            // The cast truncates toward zero before evening. Examples: 1079.6 → 1080, 1080.9 →
            // 1080, -3 → -2.
            int result = (int)value;
            if (result % 2 != 0)
            {
                result++;
            }

            return result;
        }

        /// <summary>
        /// Gets a readable description of the current video settings
        /// </summary>
        /// <returns></returns>
        internal static string GetCurrentDescription()
        {
            return string.Format("Video settings: " + Environment.NewLine +
                                 "Encoder Target {0}x{1}" + Environment.NewLine +
                                 "ViewerMousePositionCaptureRate: {2}" + Environment.NewLine +
                                 "SharerMousePositionSendRate: {3}" + Environment.NewLine +
                                 "MouseSmoothRate: {4}" + Environment.NewLine +
                                 "Framerate: {5}" + Environment.NewLine +
                                 "Bitrate: {6}",
                                 TargetWidth, TargetHeight, ViewerMousePositionCaptureRate, SharerMousePositionSendRate, MouseSmoothRate, Framerate, Bitrate);
        }
    }
}
