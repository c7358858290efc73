/*
 * An abstract WPF Shape base that builds its drawing Pen from the Stroke* properties, caches it,
 * and drops the cache whenever one of those properties changes. It also provides helpers for
 * stroke thickness, an inner drawing rectangle and a natural size. On top of this it registers
 * four properties: MyEnumColor, MySize, MyLineDashed and MyTool. Changing MySize or MyLineDashed
 * rewrites StrokeThickness or StrokeDashArray. That change passes through OnPropertyChanged, which
 * clears the cached pen, so the next GetPen call rebuilds it. The color hook is empty here, and
 * MyTool accepts only values 0 to 13.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;

namespace ImageEditLib{
	public abstract class MyShapeBase:Shape,IMyShape{
		/// <summary>
		/// Cached pen. Null means GetPen builds a new one on its next call, and OnPropertyChanged
		/// resets it to null.
		/// </summary>
		private Pen _pen;

		// オリジナルデザイン用のプロパティ
		public double _originalLeft{get;set;}
		public double _originalTop{get;set;}

		protected MyShapeBase(){
			// ヒットテストの対象（これがFalse場合はMouseDown等のイベントが発火しない）
			this.IsHitTestVisible=true;
			this.Cursor=Cursors.ScrollAll;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e){
			base.OnPropertyChanged(e);

			// Matching is by property name. A change to any of these stroke properties discards
			// the cached pen so the new value is picked up.
			if (
				e.Property.Name=="Stroke"
				|| e.Property.Name=="StrokeThickness"
				|| e.Property.Name=="StrokeStartLineCap"
				|| e.Property.Name=="StrokeEndLineCap"
				|| e.Property.Name=="StrokeDashCap"
				|| e.Property.Name=="StrokeLineJoin"
				|| e.Property.Name=="StrokeDashOffset"
				|| e.Property.Name=="StrokeDashArray"
			){
				this._pen=null;
			}
		}

		protected bool SizeIsInvalidOrEmpty(Size size){
			// True when either side is NaN or the size equals Size.Empty. A 0 x 0 size counts as
			// valid.
			return double.IsNaN(size.Width) || double.IsNaN(size.Height) || size.IsEmpty;
		}

		protected bool IsPenNoOp{
			get{
				// A negative thickness is not a no-op. Callers use its absolute value.
				double st=StrokeThickness;
				return this.Stroke==null || double.IsNaN(st) || st==0.0;
			}
		}

		protected double GetStrokeThickness(){
			if(this.IsPenNoOp){
				return 0.0;
			}
			// For example, a StrokeThickness of -3 gives 3, and a null Stroke gives 0 whatever the
			// thickness.
			return Math.Abs(StrokeThickness);

		}

		/// <summary>
		/// The Width x Height box shrunk by half the stroke on each side, so the stroke is drawn
		/// inside the box that the adorner, the tools and the marking use.
		/// </summary>
		protected Rect getInnerRect(){
			// NaN width or height counts as 0. For example, Width 100, Height 40 and thickness 6
			// give Rect(3,3,94,34). A thickness wider than the box clamps the width to 0.
			double w=double.IsNaN(Width) ? 0.0 : Width;
			double h=double.IsNaN(Height) ? 0.0 : Height;
			double t=GetStrokeThickness();
			return new Rect(t/2,t/2,Math.Max(w-t,0.0),Math.Max(h-t,0.0));
		}

		protected Pen GetPen(){
			if(this.IsPenNoOp){
				return null;
			}

			// The pen is built once from the current stroke values and reused until one of the
			// properties listed in OnPropertyChanged changes.
			if(this._pen==null){
				double thickness=0.0;
				thickness=Math.Abs(this.StrokeThickness);

				this._pen=new Pen();
				this._pen.Thickness=thickness;
				this._pen.Brush=this.Stroke;
				this._pen.StartLineCap=this.StrokeStartLineCap;
				this._pen.EndLineCap=this.StrokeEndLineCap;
				this._pen.DashCap=this.StrokeDashCap;
				this._pen.LineJoin=this.StrokeLineJoin;
				this._pen.MiterLimit=this.StrokeMiterLimit;

				DoubleCollection dashes=null;
				dashes=this.StrokeDashArray;
				double dashOffset=this.StrokeDashOffset;

				// A DashStyle is attached only when a dash array exists or the offset is nonzero;
				// otherwise the pen draws solid.
				if(dashes!=null || dashOffset!=0){
					this._pen.DashStyle=new DashStyle(dashes,dashOffset);
				}
			}

			return this._pen;

		}

		protected static bool IsDoubleFiniteNonNegative(object o){
			// The argument must be a boxed double; the cast throws for any other type. Zero passes
			// this check.
			double v=(double)o;
			return (!Double.IsInfinity(v) && !Double.IsNaN(v) && !(v<0.0));
		}

		protected static bool IsDoubleFinite(object o){
			double v=(double)o;
			return (!Double.IsInfinity(v) && !Double.IsNaN(v));
		}

		protected static bool IsDoubleFiniteOrNaN(object o){
			// NaN passes here, while positive or negative infinity fails.
			return(!Double.IsInfinity((double)o));
		}

		protected virtual Size GetNaturalSize(){
			Geometry g=DefiningGeometry;
			Pen pen=GetPen();

			// The dash style is removed while the bounds are measured and restored afterwards, so
			// dashes do not change the extent. This briefly changes the shared cached pen.
			DashStyle savedStyle=null;
			if(pen!=null){
				savedStyle=pen.DashStyle;
				if(savedStyle!=null){
					pen.DashStyle=null;
				}
			}
			Rect bounds=g.GetRenderBounds(pen);
			if(savedStyle!=null){
				pen.DashStyle=savedStyle;
			}
			// The size is measured from the origin to the right and bottom edges. For example,
			// bounds from (-2,-2) to (50,30) give Size(50,30), and negative edges clamp to 0.
			return new Size(Math.Max(bounds.Right,0.0),Math.Max(bounds.Bottom,0.0));
		}


		//Color用のDependencyProperty
		public static readonly DependencyProperty MyEnumColorProperty=DependencyProperty.Register(
			"MyEnumColor",
			typeof(MyColor),
			typeof(MyShapeBase),
			new FrameworkPropertyMetadata(MyColor.None,FrameworkPropertyMetadataOptions.AffectsRender,new PropertyChangedCallback(myColorChanged))
		);

		//Colorを設定したら、Strokeを調整させる
		private static void myColorChanged(DependencyObject d,DependencyPropertyChangedEventArgs e){
			((MyShapeBase)d).OnMyColorChanged(e);
		}

		//Color用のプロパティ
		public MyColor MyEnumColor{
			get{
				return (MyColor)GetValue(MyEnumColorProperty);
			}
			set{
				SetValue(MyEnumColorProperty,value);
			}
		}

		/// <summary>
		/// Does nothing here; derived shapes override it to react to MyEnumColor.
		/// </summary>
		protected virtual void OnMyColorChanged(DependencyPropertyChangedEventArgs e){
		}

		//Size用のDependencyProperty
		public static readonly DependencyProperty MySizeProperty=DependencyProperty.Register(
			"MySize",
			typeof(int),
			typeof(MyShapeBase),
			new FrameworkPropertyMetadata(0,FrameworkPropertyMetadataOptions.AffectsRender,new PropertyChangedCallback(mySizeChanged))
		);

		//MySizeを設定したら、Strokethicknessを調整させる
		private static void mySizeChanged(DependencyObject d,DependencyPropertyChangedEventArgs e){
			((MyShapeBase)d).OnMySizeChanged(e);
		}

		//Size用のプロパティ
		public int MySize{
			get{
				return (int)GetValue(MySizeProperty);
			}
			set{
				SetValue(MySizeProperty,value);
			}
		}

		protected virtual void OnMySizeChanged(DependencyPropertyChangedEventArgs e){
			// StrokeThickness in turn clears the cached pen. For example, MySize 4 gives a 4-unit
			// stroke.
			StrokeThickness=MySize;
		}

		//LineDashe用のDependencyProperty
		public static readonly DependencyProperty MyLineDashedProperty=DependencyProperty.Register(
			"MyLineDashed",
			typeof(bool),
			typeof(MyShapeBase),
			new FrameworkPropertyMetadata(false,FrameworkPropertyMetadataOptions.AffectsRender,new PropertyChangedCallback(myLineDashedChanged))
		);

		//MyLineDashedを設定したら、StrokeDashArrayを調整させる
		private static void myLineDashedChanged(DependencyObject d,DependencyPropertyChangedEventArgs e){
			((MyShapeBase)d).OnMyLineDashedChanged(e);
		}

		//LineDashe用のプロパティ
		public bool MyLineDashed{
			get{
				return (bool)GetValue(MyLineDashedProperty);
			}
			set{
				SetValue(MyLineDashedProperty,value);
			}
		}

		protected virtual void OnMyLineDashedChanged(DependencyPropertyChangedEventArgs e){
			if(MyLineDashed){
				// WPF dash lengths scale with stroke thickness, so with MySize 4 this draws 8-unit
				// dashes and 4-unit gaps.
				this.StrokeDashArray=new DoubleCollection(){2,1};
			}
			else{
				this.StrokeDashArray=null;
			}
		}


		//Tool用のDependencyProperty
		public static readonly DependencyProperty MyToolProperty=DependencyProperty.Register(
			"MyTool",
			typeof(ToolType),
			typeof(MyShapeBase),
		    new FrameworkPropertyMetadata(ToolType.Pointer,FrameworkPropertyMetadataOptions.BindsTwoWayByDefault)
		);

		//Tool用のプロパティ
		public ToolType MyTool{
			get{
				return (ToolType)GetValue(MyToolProperty);
			}
			set{
				// Values outside 0 to 13 are ignored without an exception, and the previous tool
				// stays set.
				if((int)value >= 0 && (int)value < 14){
					SetValue(MyToolProperty,value);
				}
			}
		}

	}
}
