using System;

namespace QuadaNor
{
    /// <summary>
    /// Fixed limits and version markers shared by the windows, the view model and CommService.
    /// </summary>
    public static class Const
    {
        /// <summary>
        /// WPF device-independent resolution, used when rendering bitmaps at 1:1.
        /// </summary>
        public const double DPI96 = 96.0;

        /// <summary>
        /// DtaVersion of data made by the first release; such items carry no video, audio, tags,
        /// location, category or links. Everything new is marked with DtaVersion.
        /// </summary>
        public const string DtaVersion_1_0 = "1.0";
        public const string DtaVersion = "2.0";

        /// <summary>
        /// Captured and imported images are scaled down to fit inside this size.
        /// </summary>
        public const int ImageFullSizeWidth = 1920;
        public const int ImageFullSizeHeight = 1080;

        /// <summary>
        /// Pixel count (width times height) of a Full HD frame; bigger videos are over spec for
        /// the snapshot window.
        /// </summary>
        public const int ResolutionFullHD = 1920 * 1080;

        /// <summary>
        /// Longest source video the snapshot window is known to handle well.
        /// </summary>
        public static readonly TimeSpan WarrantyMinutes = TimeSpan.FromMinutes(30.0);

        /// <summary>
        /// Most steps one manual can receive from the snapshot window.
        /// </summary>
        public const int MaxStepCount = 100;

        /// <summary>
        /// Most pages taken from one imported PDF or Office file; later pages are dropped.
        /// </summary>
        public const int MaxImportPages = 100;

        /// <summary>
        /// Longest cut range for a step video, with and without the group's movie option; the
        /// same lengths as the screen recording limits in MainWindow.
        /// </summary>
        public static readonly TimeSpan MaxEdittedVideoLengthWidthVideoOption = TimeSpan.FromMinutes(10.0);
        public static readonly TimeSpan MaxEdittedVideoLengthWoVideoOption = TimeSpan.FromSeconds(15.0);

        /// <summary>
        /// Longest video file accepted for a step. One second above the recording limits, so a
        /// recording stopped by its timer is still accepted.
        /// </summary>
        public static readonly TimeSpan TimeSpanMaxVideoLengthWidthVideoOption = TimeSpan.FromMinutes(10.0) + TimeSpan.FromSeconds(1.0);
        public static readonly TimeSpan TimeSpanMaxVideoLengthWoVideoOption = TimeSpan.FromSeconds(16.0);

        /// <summary>
        /// Largest video file accepted for a step, in bytes.
        /// </summary>
        public const long FileLengthVideoWithOption = 1024L * 1024 * 1024;
        public const long FileLengthVideoWoOption = 100L * 1024 * 1024;

        /// <summary>
        /// Extra extension the snapshot window accepts besides DragDropData.video_ext (lowercase,
        /// with the dot).
        /// </summary>
        public const string WMV = ".wmv";

        /// <summary>
        /// Largest frame of an edited video: Full HD with the movie option, HD without. The limit
        /// turns to portrait for a video rotated by 90 or 270 degrees, whose width and height
        /// describe the frame as displayed.
        /// </summary>
        public static void GetVideoEdit(out int maxWidth, out int maxHeight, bool hasMovieOption, int rotate)
        {
            if (hasMovieOption)
            {
                maxWidth = 1920;
                maxHeight = 1080;
            }
            else
            {
                maxWidth = 1280;
                maxHeight = 720;
            }
            if (rotate == 90 || rotate == 270 || rotate == -90 || rotate == -270)
            {
                int tmp = maxWidth;
                maxWidth = maxHeight;
                maxHeight = tmp;
            }
        }
    }
}
