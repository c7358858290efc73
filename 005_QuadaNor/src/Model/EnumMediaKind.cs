/*
 * ImageKind flags combine, so Thumbnail|Url is 3, while ImagePriority runs from None 0 to Heigh 4.
 */
using System;

namespace QuadaNor.Model
{
    [Flags]
    public enum ImageKind
    {
        None = 0x0,
        Thumbnail = 0x1,
        Url = 0x2,
        Url_origin = 0x4,
    }

    public enum ImagePriority
    {
        None = 0,
        Background = 1,
        Low = 2,
        Medium = 3,
        Heigh = 4
    }
}
