// Stand-in for Windows.Media.Transcoding (Windows Runtime, Windows only): transcoding a file or a composition's
// media source to a profile, done by Debian's ffmpeg (see MediaFfmpeg.cs).
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Editing;
using Windows.Media.MediaProperties;
using Windows.Storage;

namespace Windows.Media.Transcoding
{
    public enum TranscodeFailureReason { None = 0 }

    public enum MediaVideoProcessingAlgorithm { Default = 0 }

    public sealed class MediaTranscoder
    {
        public MediaVideoProcessingAlgorithm VideoProcessingAlgorithm { get; set; }

        /// <summary>Prepares transcoding the whole file into the destination file.</summary>
        public IAsyncOperation<PrepareTranscodeResult> PrepareFileTranscodeAsync(StorageFile source, StorageFile destination, MediaEncodingProfile profile)
        {
            return AsyncInfo.Run(() =>
            {
                MediaClip clip = MediaClip.CreateFromFileAsync(source).GetResults();
                return new PrepareTranscodeResult(new List<MediaClip> { clip }, profile, destination.Path);
            });
        }

        /// <summary>Prepares transcoding a composition's source into a transacted stream, published by its CommitAsync.</summary>
        public IAsyncOperation<PrepareTranscodeResult> PrepareMediaStreamSourceTranscodeAsync(MediaStreamSource source, TransactedWriteStream destination, MediaEncodingProfile profile)
        {
            return AsyncInfo.Run(() => new PrepareTranscodeResult(source.Clips, profile, destination.WorkPath));
        }
    }

    public sealed class PrepareTranscodeResult
    {
        readonly IList<MediaClip> clips;
        readonly MediaEncodingProfile profile;
        readonly string output;

        internal PrepareTranscodeResult(IList<MediaClip> clips, MediaEncodingProfile profile, string output)
        {
            this.clips = clips;
            this.profile = profile;
            this.output = output;
        }

        /// <summary>True when there is something to play and the profile has a video frame.</summary>
        public bool CanTranscode => clips.Count != 0 && profile.Video != null && profile.Video.Width != 0 && profile.Video.Height != 0;

        /// <summary>Transcodes; progress is 0-100. A failure throws on await.</summary>
        public IAsyncActionWithProgress<double> TranscodeAsync()
        {
            return AsyncInfo.RunAction<double>(progress => Ffmpeg.Render(clips, profile, output, progress));
        }
    }
}
