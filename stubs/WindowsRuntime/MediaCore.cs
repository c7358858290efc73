// Stand-in for Windows.Media.Core (Windows Runtime, Windows only): the media source a composition generates,
// which here carries the composition's clips to MediaTranscoder.
using System.Collections.Generic;
using Windows.Media.Editing;

namespace Windows.Media.Core
{
    public sealed class MediaStreamSource
    {
        internal IList<MediaClip> Clips { get; }

        internal MediaStreamSource(IList<MediaClip> clips) { Clips = clips; }
    }
}
