/*
 * Plain data classes for saved image markings and for video freeze-frame and cut lists, in the
 * shape Newtonsoft.Json reads and writes. Field names become JSON keys as written, except where
 * JsonProperty renames them. Every shape carries a type string and a coordinate list, and the
 * subclasses add style fields on top of that.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System;

namespace ImageEditLib
{
    #region ixranex.marking
    public class IxranexMarking
    {
        /// <summary>
        /// None of these lists has an initializer, so each stays null, not empty, when the JSON
        /// omits its key.
        /// </summary>
        public List<double> trim;
        public int rotate;
        public List<IxranexShape> marks;
    }
    #endregion
    #region ixranex.marking2
    /// <summary>
    /// Same as IxranexMarking without the trim list.
    /// </summary>
    public class IxranexMarking2
    {
        public int rotate;
        public List<IxranexShape> marks;
    }
    #endregion

    #region ixranex.video.mark
    public  class IxranexVideoMark
    {
        public int start_time_base;
        public int duration;
        public string marking;
    }

    #endregion
    #region ixranex.video.cut
    public class IxranexVideoCut
    {
        public int start_time_base;
        public int duration;
    }
    #endregion
    #region ixranex.video.mark&cut
    public class IxranexVideoMarkFile
    {
        /// <summary>
        /// Null when the key is absent from the JSON. Readers must check for null before iterating.
        /// </summary>
        public List<IxranexVideoMark> freeze_frames;
        public List<IxranexVideoCut> cut_areas;
    }

    #endregion
    /// <summary>
    /// Common base of every saved shape. Lists typed as IxranexShape deserialize to this class
    /// unless the caller picks a subclass by type.
    /// </summary>
    public class IxranexShape {
        public String type;
        public List<double> coords;
    }

    public class IxranexShapeBase : IxranexShape
    {
        public string color1;
        public string color2;
        public int size;
        public bool linedashed;
    }
    public class IxranexShapeText : IxranexShapeBase
    {
        /// <summary>
        /// The JSON key contains a hyphen, which is not a valid C# identifier, so the attribute
        /// maps it onto this field.
        /// </summary>
        [JsonProperty("font-family")]
        public string fontfamily;

        /// <summary>
        /// "string" is a C# keyword, so the field is named _string and mapped back to that key.
        /// </summary>
        [JsonProperty("string")]
        public string _string;
        /// <summary>
        /// The default of 12 survives deserialization whenever the key is missing, because
        /// Newtonsoft only assigns members that are present in the input.
        /// </summary>
        public int strokewidth = 12;
    }
    public class IxranexShapeRect : IxranexShapeBase
    {
    }
    public class IxranexShapeRectfill : IxranexShapeBase
    {
    }

    public class IxranexShapeCircle : IxranexShapeBase
    {
    }
    public class IxranexShapeCirclefill : IxranexShapeBase
    {
    }
    public class IxranexShapeLine : IxranexShapeBase
    {
    }
    public class IxranexShapeArrow : IxranexShapeBase
    {
    }
    public class IxranexShapeSpot : IxranexShape
    {
        public int size;
        public double alpha;
    }
    public class IxranexShapeSpotRect : IxranexShapeSpot
    {
    }
    public class IxranexShapeSpotCircle : IxranexShapeSpot
    {
    }

    public class IxranexShapeGroup : IxranexShape
    {       
        public List<IxranexShape> members;//itemはIxranexShapeクラスで、type,coordsフィールドをもつクラスのリスト
    }
    public class IxranexShapeMosaic : IxranexShape
    {
        public int size;
    }
}
