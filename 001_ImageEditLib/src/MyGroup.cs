/*
 * Groups shapes drawn on a canvas so that color, size and dash-style changes made on the group
 * reach each member, and measures the area the members cover. Members are kept in the public
 * members list, filled through add and remove. The group's own dependency properties act as the
 * entry point: their change callbacks or setters loop over members and write the matching IMyShape
 * property, switching on each member's MyTool. GetBounds recurses into nested groups, so a group
 * of groups yields one combined rectangle.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Diagnostics;
using System.ComponentModel;

namespace ImageEditLib
{
    public class MyGroup : FrameworkElement, IMyShape
    {
        /// <summary>
        /// Order is insertion order, and add keeps it free of duplicates; top returns the first
        /// entry.
        /// </summary>
        public List<FrameworkElement> members = new List<FrameworkElement>();

        public MyGroup()
        {
            // Tagging the group with ToolType.Group lets code that switches on MyTool treat it
            // apart from drawn shapes.
            MyTool = ToolType.Group;
            this.Opacity = 0.7;

            // The descriptors are fetched for this element's runtime type, so OnPositionChanged
            // runs whenever Canvas.Left or Canvas.Top is set on the group.
            var descriptor = DependencyPropertyDescriptor.FromProperty(Canvas.LeftProperty, this.GetType());
            descriptor.AddValueChanged(this, OnPositionChanged);

            descriptor = DependencyPropertyDescriptor.FromProperty(Canvas.TopProperty, this.GetType());
            descriptor.AddValueChanged(this, OnPositionChanged);
        }


        private void OnPositionChanged(object sender, EventArgs e)
        {
        }

        #region Dependency properties
        public static readonly DependencyProperty MyEnumColorProperty =
            DependencyProperty.Register("MyEnumColor", typeof(MyColor), typeof(MyGroup),
            new FrameworkPropertyMetadata(MyColor.None, FrameworkPropertyMetadataOptions.AffectsRender,
            new PropertyChangedCallback(myColorChanged)));

        public MyColor MyEnumColor
        {
            get { return (MyColor)GetValue(MyEnumColorProperty); }
            set { SetValue(MyEnumColorProperty, value); }
        }

        private void MyColorChanged(MyColor newColor)
        {
            // Members whose tool is not listed, such as Hand or a nested Group, are left
            // unchanged.
            foreach (FrameworkElement f in members)
            {
                IMyShape shape = f as IMyShape;
                ToolType tool = shape.MyTool;
                switch (tool)
                {
                    case ToolType.Rect:
                    case ToolType.Rectfill:
                    case ToolType.Circle:
                    case ToolType.Circlefill:
                    case ToolType.Arrow:
                    case ToolType.Line:
                    case ToolType.Text:
                        shape.MyEnumColor = newColor;
                        break;
                    case ToolType.Hand:
                        break;
                }
            }
        }

        /// <summary>
        /// Works as a one-shot command. A non-None color is pushed to the members, and then the
        /// property is reset to None. That reset re-enters this callback with None, which the check
        /// skips. Because the stored value goes back to None, choosing the same color twice still
        /// fires the callback the second time.
        /// </summary>
        static void myColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MyGroup myGroup = (MyGroup)d;
            MyColor value = (MyColor)e.NewValue;
            // 如果不是默认值才应用
            if (value != MyColor.None)
            {
                myGroup.MyColorChanged(value);
                // 重置默认属性值
                myGroup.MyEnumColor = MyColor.None;
            }
        }

        /// <summary>
        /// The default is 14, and the callback runs only when the value actually changes, so
        /// setting 14 on a fresh group reaches no member.
        /// </summary>
        public static readonly DependencyProperty MySizeProperty =
            DependencyProperty.Register("MySize", typeof(int), typeof(MyGroup),
            new FrameworkPropertyMetadata(14, FrameworkPropertyMetadataOptions.AffectsRender,
            new PropertyChangedCallback(mySizeChanged)));

        public int MySize
        {
            get { return (int)GetValue(MySizeProperty); }
            set { SetValue(MySizeProperty, value); }
        }

        private void MySizeChanged(int newSize)
        {
            foreach (FrameworkElement f in members)
            {
                IMyShape shape = f as IMyShape;
                ToolType tool = shape.MyTool;
                switch (tool)
                {
                    case ToolType.Rect:
                    case ToolType.Circle:
                    case ToolType.Arrow:
                    case ToolType.Line:
                        shape.MySize = newSize;
                        break;
                    // Text members get eight times the group size, so MySize 2 becomes a text size
                    // of 16.
                    case ToolType.Text:
                        shape.MySize = newSize * 8;
                        break;
                    // Filled shapes have no outline, so the size is not applied to them.
                    case ToolType.Rectfill:
                    case ToolType.Circlefill:
                        break;
                }
            }
        }


        static void mySizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MyGroup myGroup = (MyGroup)d;
            int value = (int)e.NewValue;
            myGroup.MySizeChanged(value);
        }

        public static readonly DependencyProperty MyLineDashedProperty =
            DependencyProperty.Register("MyLineDashed", typeof(bool), typeof(MyGroup),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender,
            new PropertyChangedCallback(myLineDashChanged)));

        public bool MyLineDashed
        {
            get { return (bool)GetValue(MyLineDashedProperty); }
            set
            {
                // Members are updated here in the CLR setter rather than in the change callback.
                // Only assignments made through this property reach the members; a direct SetValue
                // on MyLineDashedProperty changes only the group's own value.
                SetValue(MyLineDashedProperty, value);
                foreach (FrameworkElement f in members)
                {
                    IMyShape shape = f as IMyShape;
                    ToolType tool = shape.MyTool;
                    // Only outlined shapes take the dash setting. Filled shapes and text are
                    // skipped by the switch.
                    switch (tool)
                    {
                        case ToolType.Rect:
                        case ToolType.Circle:
                        case ToolType.Line:
                        case ToolType.Arrow:
                            shape.MyLineDashed = value;
                            break;
                    }
                }
            }
        }


        static void myLineDashChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MyGroup myGroup = (MyGroup)d;
        }

        public static readonly DependencyProperty MyToolProperty =
            DependencyProperty.Register("MyTool", typeof(ToolType), typeof(MyGroup),
            new FrameworkPropertyMetadata(ToolType.Default, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public ToolType MyTool
        {
            get { return (ToolType)GetValue(MyToolProperty); }
            set
            {
                // Values outside 0 to 13 are dropped silently, so the previous tool stays in
                // place.
                int i = (int)value;
                if (0 <= i && i < 14)
                {
                    SetValue(MyToolProperty, value);
                }
            }
        }


        public static readonly DependencyProperty RadiusXProperty =
            DependencyProperty.Register("RadiusX", typeof(double), typeof(MyGroup),
            new FrameworkPropertyMetadata(20d, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// LengthConverter lets XAML give the radius as a string with a unit, which is converted to
        /// a double.
        /// </summary>
        [TypeConverter(typeof(LengthConverter))]
        public double RadiusX
        {
            get { return (double)GetValue(RadiusXProperty); }
            set { SetValue(RadiusXProperty, value); }
        }

        public static readonly DependencyProperty RadiusYProperty =
            DependencyProperty.Register("RadiusY", typeof(double), typeof(MyGroup),
            new FrameworkPropertyMetadata(20d, FrameworkPropertyMetadataOptions.AffectsRender));

        [TypeConverter(typeof(LengthConverter))]
        public double RadiusY
        {
            get { return (double)GetValue(RadiusYProperty); }
            set { SetValue(RadiusYProperty, value); }
        }


        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(MyGroup),
            new FrameworkPropertyMetadata("Text", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        #endregion

        public double _originalLeft { get; set; }
        public double _originalTop { get; set; }


        #region Utilities
        /// <summary>
        /// Membership is tested against the members list only, so elements inside a nested group
        /// are not found here.
        /// </summary>
        public bool contains(FrameworkElement f)
        {
            return members.Contains(f);
        }

        public void add(FrameworkElement f)
        {
            // Adding an element that is already present does nothing, which keeps each member
            // listed once.
            if (!members.Contains(f))
            {
                members.Add(f);
            }
        }

        public void remove(FrameworkElement f)
        {
            // Removing an element that is not a member does nothing.
            if (members.Contains(f))
            {
                members.Remove(f);
            }
        }

        public int count()
        {
            try
            {
                // Any exception from tracing is swallowed, so the count is still returned.
                Trace.TraceInformation("count = " + members.Count);
            }
            catch
            {

            }
            return members.Count;
        }

        /// <summary>
        /// Clears the selection state and empties the members list. Each member then leaves the
        /// group as well as losing its adorner.
        /// </summary>
        public void clearAdorners()
        {
            // remove selection rects around picture shape members
            foreach (FrameworkElement picture in members)
            {
                AdornerLayer aLayer = AdornerLayer.GetAdornerLayer(picture);
                // Members with no adorner layer, for example ones not yet in the visual tree, are
                // skipped.
                if (aLayer != null)
                {
                    Adorner[] aList = aLayer.GetAdorners(picture);
                    if (aList != null && aList.Length > 0)
                    {
                        // Only the first adorner on each member is removed; any further adorners
                        // stay on the layer.
                        aLayer.Remove(aList[0]);
                    }
                }
            }

            members.Clear();
        }

        public FrameworkElement top()
        {
            // The List indexer throws ArgumentOutOfRangeException when the group has no members.
            return members[0];
        }

        public Rect GetBounds()
        {
            // Starting from Rect.Empty makes the first Union return that member's rectangle
            // unchanged. An empty group returns Rect.Empty.
            Rect rect = Rect.Empty;

            foreach(var fe in this.members)
            {
                if(fe is MyTextPath)
                {
                    MyTextPath path = fe as MyTextPath;

                    // Text paths report their own bounds rather than using canvas position and
                    // Width/Height.
                    rect.Union(path.GetBounds());
                }else if(fe is MyGroup)
                {
                    MyGroup g = fe as MyGroup;

                    // Nested groups recurse, so their members count toward this rectangle.
                    rect.Union(g.GetBounds());
                }else
                {
                    double x = Canvas.GetLeft(fe);
                    double y = Canvas.GetTop(fe);
                    double w = fe.Width;
                    double h = fe.Height;

                    // Other members are placed by their Canvas.Left/Top and sized by Width/Height.
                    // For example, (10,10,20,20) and (50,0,10,10) combine into (10,0,50,30).
                    rect.Union(new Rect(x, y, w, h));
                }
            }
            return rect;
        }
        #endregion
    }
}
