/*
 * Defines the contract that editable shapes share (tool kind, palette color, size, dash flag and a
 * stored left/top pair), along with the color and tool enums those members use.
 */
namespace ImageEditLib
{
    public interface IMyShape
    {
        ToolType MyTool { get; set; }
        MyColor MyEnumColor { get; set; }
        int MySize { get; set; }
        bool MyLineDashed { get; set; }

        double _originalLeft { get; set; }
        double _originalTop { get; set; }
    }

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
        /// <summary>
        /// None comes after the twelve real colors, so its numeric value is 13.
        /// </summary>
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
        Hand,
        /// <summary>
        /// Every alias below reuses an existing value, so Max (15) stays the highest distinct tool
        /// value.
        /// </summary>
        Max,
        // Upper-case spellings used by QuadaNor: aliases with the same values.
        TEXT = Text, RECT = Rect, RECTFILL = Rectfill, CIRCLE = Circle, CIRCLEFILL = Circlefill, LINE = Line, ARROW = Arrow,
        /// <summary>
        /// MOSAIC is the only alias whose name differs from its target: ToolType.MOSAIC ==
        /// ToolType.Shade.
        /// </summary>
        SPOTRECT = Spotrect, SPOTCIRCLE = Spotcircle, MOSAIC = Shade, GROUP = Group, HAND = Hand
    }
}
