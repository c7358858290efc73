// Stand-in for Windows.Media.Editing (Windows Runtime, Windows only): a composition of trimmed video clips and
// still-image clips, rendered to one file by Debian's ffmpeg (see MediaFfmpeg.cs).
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Transcoding;
using Windows.Storage;

namespace Windows.Media.Editing
{
    public enum MediaTrimmingPreference { Precise = 1 }

    /// <summary>A video file or a still image shown for a time, with trims at either end.</summary>
    public sealed class MediaClip
    {
        internal string SourcePath { get; private set; }
        internal bool IsImage { get; private set; }
        internal bool HasAudio { get; private set; }

        public TimeSpan OriginalDuration { get; private set; }
        public TimeSpan TrimTimeFromStart { get; set; }
        public TimeSpan TrimTimeFromEnd { get; set; }

        MediaClip() { }

        public static IAsyncOperation<MediaClip> CreateFromFileAsync(StorageFile file)
        {
            return AsyncInfo.Run(() =>
            {
                MediaProbe probe = MediaProbe.Run(file.Path);
                if (probe.Video == null) throw new ArgumentException("The file holds no video stream.", nameof(file));
                return new MediaClip { SourcePath = file.Path, HasAudio = probe.Audio != null, OriginalDuration = probe.Duration };
            });
        }

        public static IAsyncOperation<MediaClip> CreateFromImageFileAsync(StorageFile file, TimeSpan originalDuration)
        {
            return AsyncInfo.Run(() =>
            {
                if (MediaProbe.Run(file.Path).Video == null) throw new ArgumentException("The file is not an image.", nameof(file));
                return new MediaClip { SourcePath = file.Path, IsImage = true, OriginalDuration = originalDuration };
            });
        }

        public MediaClip Clone() => (MediaClip)MemberwiseClone();
    }

    /// <summary>Clips played one after another.</summary>
    public sealed class MediaComposition
    {
        public IList<MediaClip> Clips { get; } = new List<MediaClip>();

        /// <summary>Renders the clips into the file with the profile; progress is 0-100. A failed render throws on await.</summary>
        public IAsyncOperationWithProgress<TranscodeFailureReason, double> RenderToFileAsync(StorageFile destination, MediaTrimmingPreference trimmingPreference, MediaEncodingProfile encodingProfile)
        {
            var clips = new List<MediaClip>(Clips);
            return AsyncInfo.Run<TranscodeFailureReason, double>(progress =>
            {
                Ffmpeg.Render(clips, encodingProfile, destination.Path, progress);
                return TranscodeFailureReason.None;
            });
        }

        /// <summary>A source that plays the clips as they are now, for MediaTranscoder.</summary>
        public MediaStreamSource GenerateMediaStreamSource() => new MediaStreamSource(new List<MediaClip>(Clips));
    }
}
