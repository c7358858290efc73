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
