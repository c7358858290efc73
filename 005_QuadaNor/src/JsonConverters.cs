using System;
using ImageEditLib;
using Newtonsoft.Json.Linq;
using QuadaNorLib;

namespace QuadaNor
{
    /// <summary>
    /// Reads a saved shape as the class its "type" names, so a marking read back holds
    /// IxranexShapeText, IxranexShapeRect ... and not bare IxranexShape. Groups read their members
    /// through the same converter. The names are the ones ImageEditWindow writes.
    /// </summary>
    public class JsonShapeConverter : JsonCreationConverter<IxranexShape>
    {
        protected override IxranexShape Create(Type objectType, JObject jsonObject)
        {
            switch ((string)jsonObject["type"])
            {
                case "text":
                    return new IxranexShapeText();
                case "rect":
                    return new IxranexShapeRect();
                case "rectfill":
                    return new IxranexShapeRectfill();
                case "circle":
                    return new IxranexShapeCircle();
                case "circlefill":
                    return new IxranexShapeCirclefill();
                case "line":
                    return new IxranexShapeLine();
                case "arrow":
                    return new IxranexShapeArrow();
                case "spotlight_rect":
                    return new IxranexShapeSpotRect();
                case "spotlight_circle":
                    return new IxranexShapeSpotCircle();
                case "_shade_":
                    return new IxranexShapeMosaic();
                case "_group_":
                    return new IxranexShapeGroup();
                default:
                    // An unknown type keeps the type asked for, so its type and coords survive.
                    return (IxranexShape)Activator.CreateInstance(objectType);
            }
        }
    }

    /// <summary>
    /// A freeze frame of a video mark file; its marking stays a JSON string, read later with
    /// JsonShapeConverter.
    /// </summary>
    public class JsonIxranexVideoMarkConverter : JsonCreationConverter<IxranexVideoMark>
    {
        protected override IxranexVideoMark Create(Type objectType, JObject jsonObject)
        {
            return new IxranexVideoMark();
        }
    }

    /// <summary>
    /// A cut area of a video mark file.
    /// </summary>
    public class JsonIxranexVideoCutConverter : JsonCreationConverter<IxranexVideoCut>
    {
        protected override IxranexVideoCut Create(Type objectType, JObject jsonObject)
        {
            return new IxranexVideoCut();
        }
    }

    /// <summary>
    /// A marking without trim; its marks come through JsonShapeConverter when that converter is
    /// passed too.
    /// </summary>
    public class JsonIxranexMarking2Converter : JsonCreationConverter<IxranexMarking2>
    {
        protected override IxranexMarking2 Create(Type objectType, JObject jsonObject)
        {
            return new IxranexMarking2();
        }
    }
}
