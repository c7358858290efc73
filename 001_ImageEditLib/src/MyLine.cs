using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ImageEditLib{
	/// <summary>
	/// Straight line from (X1,Y1) to (X2,Y2). The points are relative to the line's Canvas
	/// Left/Top, and the line tool, MyShapeLib and MyLineAdorner keep them non-negative.
	/// </summary>
	public class MyLine:MyShapeBase{

		public MyLine(){
			this.StrokeStartLineCap=PenLineCap.Round;
			this.StrokeEndLineCap=PenLineCap.Round;
		}

		public static readonly DependencyProperty X1Property=DependencyProperty.Register(
			"X1",typeof(double),typeof(MyLine),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);
		public static readonly DependencyProperty Y1Property=DependencyProperty.Register(
			"Y1",typeof(double),typeof(MyLine),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);
		public static readonly DependencyProperty X2Property=DependencyProperty.Register(
			"X2",typeof(double),typeof(MyLine),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);
		public static readonly DependencyProperty Y2Property=DependencyProperty.Register(
			"Y2",typeof(double),typeof(MyLine),
			new FrameworkPropertyMetadata(0.0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		public double X1{
			get{
				return (double)GetValue(X1Property);
			}
			set{
				SetValue(X1Property,value);
			}
		}
		public double Y1{
			get{
				return (double)GetValue(Y1Property);
			}
			set{
				SetValue(Y1Property,value);
			}
		}
		public double X2{
			get{
				return (double)GetValue(X2Property);
			}
			set{
				SetValue(X2Property,value);
			}
		}
		public double Y2{
			get{
				return (double)GetValue(Y2Property);
			}
			set{
				SetValue(Y2Property,value);
			}
		}

		protected override Geometry DefiningGeometry{
			get{
				return new LineGeometry(new Point(X1,Y1),new Point(X2,Y2));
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
			else if(e.Property==X1Property || e.Property==Y1Property || e.Property==X2Property || e.Property==Y2Property){
				// MyLineAdorner places its thumbs on the end points, which can move without the
				// line's size changing (a flip), so the adorner is laid out again here.
				AdornerLayer layer=AdornerLayer.GetAdornerLayer(this);
				if(layer!=null && layer.GetAdorners(this)!=null){
					layer.Update(this);
				}
			}
		}
	}
}
