// Stand-in for Windows.Media.MediaProperties (Windows Runtime, Windows only): encoding profiles read from a file
// by ffprobe or made for mp4; the stand-in renders every profile as an H.264/AAC mp4 file through ffmpeg.
using System;
using System.Globalization;
using Windows.Foundation;
using Windows.Storage;

namespace Windows.Media.MediaProperties
{
    public enum VideoEncodingQuality { HD1080p = 1 }

    public sealed class VideoEncodingProperties
    {
        public uint Width { get; set; }
        public uint Height { get; set; }
        /// <summary>Frames per second as ffmpeg writes it ("30000/1001").</summary>
        internal string FrameRate { get; set; } = "30";
    }

    public sealed class AudioEncodingProperties
    {
        internal uint SampleRate { get; set; } = 48000;
        internal uint ChannelCount { get; set; } = 2;
    }

    /// <summary>The frame size, frame rate and sound of the file to write; a null Audio writes no sound.</summary>
    public sealed class MediaEncodingProfile
    {
        public VideoEncodingProperties Video { get; set; }
        public AudioEncodingProperties Audio { get; set; }

        /// <summary>The profile of a media file: its first video stream's size and rate and its first audio stream, if any.</summary>
        public static IAsyncOperation<MediaEncodingProfile> CreateFromFileAsync(StorageFile file)
        {
            return AsyncInfo.Run(() =>
            {
                MediaProbe probe = MediaProbe.Run(file.Path);
                var profile = new MediaEncodingProfile();
                if (probe.Video != null)
                {
                    profile.Video = new VideoEncodingProperties
                    {
                        Width = uint.Parse(probe.Video["width"], CultureInfo.InvariantCulture),
                        Height = uint.Parse(probe.Video["height"], CultureInfo.InvariantCulture),
                        FrameRate = probe.FrameRate,
                    };
                }
                if (probe.Audio != null)
                {
                    profile.Audio = new AudioEncodingProperties
                    {
                        SampleRate = uint.Parse(probe.Audio["sample_rate"], CultureInfo.InvariantCulture),
                        ChannelCount = uint.Parse(probe.Audio["channels"], CultureInfo.InvariantCulture),
                    };
                }
                return profile;
            });
        }

        /// <summary>An mp4 profile of the quality's frame size at 30 frames a second, with 48 kHz stereo sound.</summary>
        public static MediaEncodingProfile CreateMp4(VideoEncodingQuality quality)
        {
            if (quality != VideoEncodingQuality.HD1080p) throw new ArgumentOutOfRangeException(nameof(quality));
            return new MediaEncodingProfile
            {
                Video = new VideoEncodingProperties { Width = 1920, Height = 1080 },
                Audio = new AudioEncodingProperties(),
            };
        }
    }
}
