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

		/// <summary>
		/// The Width x Height box shrunk by half the stroke on each side, so the stroke is drawn
		/// inside the box that the adorner, the tools and the marking use.
		/// </summary>
		private Rect getInnerRect(){
			double w=double.IsNaN(Width) ? 0.0 : Width;
			double h=double.IsNaN(Height) ? 0.0 : Height;
			double t=GetStrokeThickness();
			return new Rect(t/2,t/2,Math.Max(w-t,0.0),Math.Max(h-t,0.0));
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
