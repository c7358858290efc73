/*
 * Records one copy or cut of image-edit data: a JSON string, the kind of operation, and the UTC
 * time the record was made. OpTime can be set only in the constructor.
 */
using System;

namespace QuadaNor
{
    [Serializable]
    public class ImageEditElement
    {
        public enum CopyOrCut
        {
            Copy,
            Cut
        }

        public ImageEditElement.CopyOrCut OpType { get; set; }
        public string JsonData { get; set; }
        public DateTime OpTime { get; private set; }

        public ImageEditElement(string jsonData, ImageEditElement.CopyOrCut opType)
        {
            OpType = opType;
            JsonData = jsonData;
            OpTime = DateTime.UtcNow;
        }
    }
}
