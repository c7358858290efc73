using System;
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib{
	/// <summary>
	/// Ellipse of the circle, filled circle and spotlight circle tools, inscribed in its Width x
	/// Height box with the stroke inside the box.
	/// </summary>
	public class MyEllipse:MyShapeBase{

		protected override Geometry DefiningGeometry{
			get{
				return new EllipseGeometry(getInnerRect());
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
			if(e.Property==MyToolProperty){
				IxranexColors.paint(this,MyTool,MyEnumColor);
			}
		}
	}
}
