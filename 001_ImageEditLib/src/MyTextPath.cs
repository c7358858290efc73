using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ImageEditLib{
	/// <summary>
	/// Text drawn as the outline of its glyphs: filled in Color1 of its colour, with a Color2 outline
	/// under the fill. MySize is the font size and MyStrokewidth the outline width in percent of it.
	/// The top-left corner sits at Canvas Left/Top.
	/// </summary>
	public class MyTextPath:MyShapeBase{
		private Geometry _textGeometry;

		/// <summary>
		/// Set by ToolText for text just made with the tool. ImageEditWindow clears it once it has
		/// given the new text to the input box.
		/// </summary>
		public bool createdByTools=false;

		/// <summary>
		/// Raised with the text as sender each time a text's drawn size changes (new text, font or
		/// size), so that a window can move what it shows next to the text.
		/// </summary>
		public static event RoutedEventHandler MyTextPathChanged;

		public MyTextPath(){
			this.StrokeLineJoin=PenLineJoin.Round;
		}

		//Text用のDependencyProperty
		public static readonly DependencyProperty TextProperty=DependencyProperty.Register(
			"Text",
			typeof(string),
			typeof(MyTextPath),
			new FrameworkPropertyMetadata("",FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		public string Text{
			get{
				return (string)GetValue(TextProperty);
			}
			set{
				SetValue(TextProperty,value);
			}
		}

		//FontFamily用のDependencyProperty
		public static readonly DependencyProperty FontFamilyProperty=DependencyProperty.Register(
			"FontFamily",
			typeof(FontFamily),
			typeof(MyTextPath),
			new FrameworkPropertyMetadata(SystemFonts.MessageFontFamily,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		public FontFamily FontFamily{
			get{
				return (FontFamily)GetValue(FontFamilyProperty);
			}
			set{
				SetValue(FontFamilyProperty,value);
			}
		}

		//FontStretch用のDependencyProperty
		public static readonly DependencyProperty FontStretchProperty=DependencyProperty.Register(
			"FontStretch",
			typeof(FontStretch),
			typeof(MyTextPath),
			new FrameworkPropertyMetadata(FontStretches.Normal,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		public FontStretch FontStretch{
			get{
				return (FontStretch)GetValue(FontStretchProperty);
			}
			set{
				SetValue(FontStretchProperty,value);
			}
		}

		//MyStrokewidth用のDependencyProperty
		public static readonly DependencyProperty MyStrokewidthProperty=DependencyProperty.Register(
			"MyStrokewidth",
			typeof(int),
			typeof(MyTextPath),
			new FrameworkPropertyMetadata(0,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender)
		);

		public int MyStrokewidth{
			get{
				return (int)GetValue(MyStrokewidthProperty);
			}
			set{
				SetValue(MyStrokewidthProperty,value);
			}
		}

		protected override Geometry DefiningGeometry{
			get{
				if(this._textGeometry==null){
					this._textGeometry=buildGeometry();
				}
				return this._textGeometry;
			}
		}

		private Geometry buildGeometry(){
			// FormattedText takes no empty size, and empty text has nothing to draw.
			if(string.IsNullOrEmpty(Text) || MySize<=0){
				return Geometry.Empty;
			}
			FormattedText formattedText=new FormattedText(
				Text,
				CultureInfo.CurrentUICulture,
				FlowDirection.LeftToRight,
				new Typeface(FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretch),
				MySize,
				Brushes.Black,
				VisualTreeHelper.GetDpi(this).PixelsPerDip
			);
			Geometry geometry=formattedText.BuildGeometry(new Point(0,0));
			geometry.Freeze();
			return geometry;
		}

		/// <summary>
		/// Bounds on the canvas: Canvas Left/Top and the drawn size with the outline.
		/// </summary>
		public Rect GetBounds(){
			Size size=GetNaturalSize();
			return new Rect(Canvas.GetLeft(this),Canvas.GetTop(this),size.Width,size.Height);
		}

		/// <summary>
		/// MySize is the font size here, not the stroke width: the outline follows from it and
		/// MyStrokewidth, and the glyphs are built again.
		/// </summary>
		protected override void OnMySizeChanged(DependencyPropertyChangedEventArgs e){
			this._textGeometry=null;
			StrokeThickness=MySize*MyStrokewidth/100.0;
			InvalidateMeasure();
		}

		protected override void OnMyColorChanged(DependencyPropertyChangedEventArgs e){
			IxranexColors.paint(this,MyTool,MyEnumColor);
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e){
			base.OnPropertyChanged(e);
			if(e.Property==TextProperty || e.Property==FontFamilyProperty || e.Property==FontStretchProperty){
				this._textGeometry=null;
			}
			else if(e.Property==MyStrokewidthProperty){
				StrokeThickness=MySize*MyStrokewidth/100.0;
			}
			else if(e.Property==MyToolProperty){
				IxranexColors.paint(this,MyTool,MyEnumColor);
			}
		}

		/// <summary>
		/// The outline is drawn first and the fill over it, so a wide outline does not cover the
		/// glyphs. The transparent box under them lets a click anywhere on the text select it.
		/// </summary>
		protected override void OnRender(DrawingContext drawingContext){
			Geometry geometry=DefiningGeometry;
			if(geometry.IsEmpty()){
				return;
			}
			Pen pen=GetPen();
			drawingContext.DrawRectangle(Brushes.Transparent,null,geometry.GetRenderBounds(pen));
			if(pen!=null){
				drawingContext.DrawGeometry(null,pen,geometry);
			}
			drawingContext.DrawGeometry(Fill,null,geometry);
		}

		protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo){
			base.OnRenderSizeChanged(sizeInfo);
			MyTextPathChanged?.Invoke(this,new RoutedEventArgs());
		}
	}
}
