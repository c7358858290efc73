/*
 * Flags for media kinds to skip, so Image|Audio is 5.
 */
using System;

namespace QuadaNor
{
    [Flags]
    public enum SkipMediaItem
    {
        None  = 0x0,
        Image = 0x1,
        Video = 0x2,
        Audio = 0x4 
    }
}
