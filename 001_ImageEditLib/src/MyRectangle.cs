using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib{
	/// <summary>
	/// Rectangle of the rect, filled rect and spotlight tools (and the clip and rubber-band frames).
	/// It fills its Width x Height box; the stroke stays inside the box.
	/// </summary>
	public class MyRectangle:MyShapeBase{

		//RadiusX用のDependencyProperty
		public static readonly DependencyProperty RadiusXProperty=DependencyProperty.Register(
			"RadiusX",
			typeof(double),
			typeof(MyRectangle),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		[TypeConverter(typeof(LengthConverter))]
		public double RadiusX{
			get{
				return (double)GetValue(RadiusXProperty);
			}
			set{
				SetValue(RadiusXProperty,value);
			}
		}

		//RadiusY用のDependencyProperty
		public static readonly DependencyProperty RadiusYProperty=DependencyProperty.Register(
			"RadiusY",
			typeof(double),
			typeof(MyRectangle),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		[TypeConverter(typeof(LengthConverter))]
		public double RadiusY{
			get{
				return (double)GetValue(RadiusYProperty);
			}
			set{
				SetValue(RadiusYProperty,value);
			}
		}

		protected override Geometry DefiningGeometry{
			get{
				return new RectangleGeometry(getInnerRect(),RadiusX,RadiusY);
			}
		}

		protected override void OnMyColorChanged(DependencyPropertyChangedEventArgs e){
			IxranexColors.paint(this,MyTool,MyEnumColor);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e){
			base.OnPropertyChanged(e);
			// A tool set after the colour repaints the shape the way the new tool draws.
			if(e.Property==MyToolProperty){
				IxranexColors.paint(this,MyTool,MyEnumColor);
			}
		}
	}
}
