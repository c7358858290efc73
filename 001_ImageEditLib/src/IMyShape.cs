namespace ImageEditLib
{
    public interface IMyShape
    {
        ToolType MyTool { get; set; }
        MyColor MyEnumColor { get; set; }
        int MySize { get; set; }
        bool MyLineDashed { get; set; }

        /// <summary>
        /// Position fields; the leading underscore is part of the contract.
        /// </summary>
        double _originalLeft { get; set; }
        double _originalTop { get; set; }
    }

    /// <summary>
    /// None is last, so the real colours keep indices 0 to 12.
    /// </summary>
    public enum MyColor
    {
        Brown,
        Red,
        Orange,
        Yellow,
        LightGreen,
        Green,
        Cyan,
        Pink,
        Blue,
        White,
        Purple,
        Gray,
        Black,
        None
    };

    public enum ToolType
    {
        None,
        Pointer,
        Rect,
        Rectfill,
        Circle,
        Circlefill,
        Line,
        Arrow,
        Spotrect,
        Spotcircle,
        Shade,
        Text,
        Default,
        Group,
        /// <summary>
        /// Max comes after every real tool.
        /// </summary>
        Max
    }
}
