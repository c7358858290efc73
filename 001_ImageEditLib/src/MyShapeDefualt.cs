/*
 * Defines a WPF element that carries one shape's drawing settings as dependency properties: color,
 * size, dashed line, tool kind, two radii and text. The color, size, dash and radius properties
 * are registered with AffectsRender, so assigning any of them makes WPF redraw the element. The
 * tool and text properties are not registered that way; they bind two-way by default instead.
 * Plain auto-properties hold a text box's starting position and font settings without change
 * notification. The constructor makes each instance 70% opaque.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Converters;
using System.ComponentModel;
using System.Windows;


namespace ImageEditLib
{
    public class MyShapeDefualt : FrameworkElement, IMyShape
    {



        #region MyColor

        public MyColor MyEnumColor
        {
            get => (MyColor)GetValue(MyEnumColorProperty);
            set => SetValue(MyEnumColorProperty, value);

            }

        /// <summary>
        /// The default color is Orange, and AffectsRender means that any new value invalidates the
        /// element's rendering.
        /// </summary>
        public static readonly DependencyProperty MyEnumColorProperty =


            DependencyProperty.Register("MyEnumColor",

                typeof(MyColor),

            typeof(MyShapeDefualt),

        new FrameworkPropertyMetadata(MyColor.Orange, FrameworkPropertyMetadataOptions.AffectsRender)
        );
        #endregion

        #region MySize
        public int MySize
        {
            get => (int)GetValue(MySizeProperty);
            set => SetValue(MySizeProperty, value);
        }

        /// <summary>
        /// The default size is 14, and as with the color, changing it triggers a redraw.
        /// </summary>
        public static readonly DependencyProperty MySizeProperty =
            DependencyProperty.Register("MySize",
                 typeof(int),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata(14, FrameworkPropertyMetadataOptions.AffectsRender));
        #endregion MySize

        #region MyDashedLine
        public bool MyLineDashed
        {
            get => (bool)GetValue(MyLineDashedProperty);
            set => SetValue(MyLineDashedProperty, value);
            }

        public static readonly DependencyProperty MyLineDashedProperty =
            DependencyProperty.Register("MyLineDashed",
                 typeof(bool),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
        #endregion MyDashedLine

        #region MyTool

        /// <summary>
        /// 도형 종류,
        /// </summary>
        public ToolType MyTool
        {
            get => (ToolType)GetValue(MyToolProperty);
            set
            {
                // Values outside 0 to 13 are dropped silently and the old tool stays, so
                // (ToolType)14 leaves MyTool unchanged while (ToolType)3 is stored. Bindings and
                // direct SetValue calls write the dependency property without passing through this
                // check.
                if ((int)value >= 0 && (int)value < 14)
                {
                    SetValue(MyToolProperty, value);
                }
            }
        }

        /// <summary>
        /// BindsTwoWayByDefault makes a binding on MyTool push changes back to its source without
        /// Mode=TwoWay. Changing this value does not request a redraw.
        /// </summary>
        public static readonly DependencyProperty MyToolProperty =
            DependencyProperty.Register("MyTool",
                 typeof(ToolType),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata(ToolType.Default,
             FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        #endregion

        #region Circle

        /// <summary>
        /// LengthConverter lets XAML give the radius as a string with a unit, so "1in" becomes 96
        /// device-independent pixels. Both radii default to 20.
        /// </summary>
        [TypeConverter(typeof(LengthConverter))]
        public double RadiusX
        {
            get => (double)GetValue(RadiusXProperty);
            set => SetValue(RadiusXProperty, value);
            }

        public static readonly DependencyProperty RadiusXProperty =
            DependencyProperty.Register("RadiusX",
                 typeof(double),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata(20d, FrameworkPropertyMetadataOptions.AffectsRender)
         );

        [TypeConverter(typeof(LengthConverter))]
        public double RadiusY
        {
            get => (double)GetValue(RadiusYProperty);
            set => SetValue(RadiusYProperty, value);
        }

        public static readonly DependencyProperty RadiusYProperty =
            DependencyProperty.Register("RadiusY",
                 typeof(double),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata(20d, FrameworkPropertyMetadataOptions.AffectsRender)
         );

        #endregion Circle

        #region MyText

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// The default text is the literal "Text", and bindings on it are two-way by default.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text",
                 typeof(string),
                typeof(MyShapeDefualt),
         new FrameworkPropertyMetadata("Text", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        #region textBoxOriginalCoordinate
        /// <summary>
        /// These are ordinary properties, not dependency properties, so setting them raises no
        /// notification and causes no redraw.
        /// </summary>
        public double _originalLeft { get; set; }
        public double _originalTop { get; set; }
        #endregion

        #region My Font Set Get

        public string _fontName { get; set; }
        public int _fontStrokeWidth { get; set; }
        public int _fontSize { get; set; }


        #endregion

        #endregion MyText

        public MyShapeDefualt()
        {
            // This is set as a local value, so a style setter for Opacity cannot override it.
            Opacity = 0.7;

        }
    }
}
