/*
 * Sync error flags combine, so NetError|ImageData is 0x11, and None is 0.
 */
using System;

namespace QuadaNor.Model
{
    [Flags]
    public enum SyncErrorType
    {
        None = 0x0,
        NetError = 0x1,
        ServerError = 0x2,
        VideoCount = 0x4,
        AudioCount = 0x8,
        ImageData = 0x10,
    }

}
