using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ImageEditLib{
	/// <summary>
	/// Mosaic over the part of the canvas's background image that lies under its Width x Height box:
	/// the part is cut into squares of MySize image pixels and each square is drawn in its average
	/// colour. It is built again whenever the box moves, is resized or MySize changes.
	/// </summary>
	public class MyMosaic:MyShapeBase{
		/// <summary>
		/// The canvas whose BackgroundSource and TrimRect give the pixels under the mosaic.
		/// </summary>
		public EditCanvas editCanvas;

		private BitmapSource _mosaic;
		private Rect _mosaicRect;
		private bool _dirty=true;

		public MyMosaic(EditCanvas canvas){
			this.editCanvas=canvas;
			// The squares are stretched from one pixel each, so they must stay sharp.
			RenderOptions.SetBitmapScalingMode(this,BitmapScalingMode.NearestNeighbor);
		}

		protected override Geometry DefiningGeometry{
			get{
				return new RectangleGeometry(new Rect(0,0,boxWidth(),boxHeight()));
			}
		}

		private double boxWidth(){
			return double.IsNaN(Width) ? 0.0 : Width;
		}

		private double boxHeight(){
			return double.IsNaN(Height) ? 0.0 : Height;
		}

		protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e){
			base.OnPropertyChanged(e);
			if(e.Property==Canvas.LeftProperty || e.Property==Canvas.TopProperty
				|| e.Property==WidthProperty || e.Property==HeightProperty){
				this._dirty=true;
				InvalidateVisual();
			}
		}

		/// <summary>
		/// The mosaic has no stroke; MySize is its square size.
		/// </summary>
		protected override void OnMySizeChanged(DependencyPropertyChangedEventArgs e){
			this._dirty=true;
			InvalidateVisual();
		}

		protected override void OnRender(DrawingContext drawingContext){
			if(this._dirty){
				buildMosaic();
				this._dirty=false;
			}
			Rect box=new Rect(0,0,boxWidth(),boxHeight());
			// The transparent box makes the whole mosaic take the mouse, also where it lies off
			// the image.
			drawingContext.DrawRectangle(Brushes.Transparent,null,box);
			if(this._mosaic!=null){
				drawingContext.PushClip(new RectangleGeometry(box));
				drawingContext.DrawImage(this._mosaic,this._mosaicRect);
				drawingContext.Pop();
			}
		}

		/// <summary>
		/// Canvas units are the background's DIPs shifted by the trim origin; they are turned into
		/// image pixels with the image's own DPI. Squares start at the box's top-left pixel; a
		/// square (or the part of one) off the image stays transparent.
		/// </summary>
		private void buildMosaic(){
			this._mosaic=null;
			if(this.editCanvas==null || this.editCanvas.BackgroundSource==null){
				return;
			}
			BitmapSource source=this.editCanvas.BackgroundSource;
			double w=boxWidth();
			double h=boxHeight();
			if(w<=0 || h<=0 || source.Width<=0 || source.Height<=0){
				return;
			}
			double left=Canvas.GetLeft(this);
			double top=Canvas.GetTop(this);
			if(double.IsNaN(left)){
				left=0;
			}
			if(double.IsNaN(top)){
				top=0;
			}
			double sx=source.PixelWidth/source.Width;
			double sy=source.PixelHeight/source.Height;
			int block=Math.Max(MySize,1);
			int x0=(int)Math.Floor((left+this.editCanvas.TrimRect.X)*sx);
			int y0=(int)Math.Floor((top+this.editCanvas.TrimRect.Y)*sy);
			int pw=Math.Max((int)Math.Ceiling(w*sx),1);
			int ph=Math.Max((int)Math.Ceiling(h*sy),1);
			int cols=(pw+block-1)/block;
			int rows=(ph+block-1)/block;

			// Only the part of the box that lies on the image is read.
			int rx0=Math.Max(x0,0);
			int ry0=Math.Max(y0,0);
			int rx1=Math.Min(x0+pw,source.PixelWidth);
			int ry1=Math.Min(y0+ph,source.PixelHeight);
			if(rx1<=rx0 || ry1<=ry0){
				return;
			}
			BitmapSource bgra=source.Format==PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source,PixelFormats.Bgra32,null,0);
			int rw=rx1-rx0;
			int rh=ry1-ry0;
			int stride=rw*4;
			byte[] pixels=new byte[stride*rh];
			bgra.CopyPixels(new Int32Rect(rx0,ry0,rw,rh),pixels,stride,0);

			byte[] result=new byte[cols*rows*4];
			for(int r=0;r<rows;r++){
				int py0=Math.Max(y0+r*block,ry0);
				int py1=Math.Min(y0+(r+1)*block,ry1);
				for(int c=0;c<cols;c++){
					int px0=Math.Max(x0+c*block,rx0);
					int px1=Math.Min(x0+(c+1)*block,rx1);
					if(px1<=px0 || py1<=py0){
						continue;
					}
					long b=0,g=0,red=0,a=0;
					for(int y=py0;y<py1;y++){
						int i=(y-ry0)*stride+(px0-rx0)*4;
						for(int x=px0;x<px1;x++,i+=4){
							b+=pixels[i];
							g+=pixels[i+1];
							red+=pixels[i+2];
							a+=pixels[i+3];
						}
					}
					long n=(long)(px1-px0)*(py1-py0);
					int o=(r*cols+c)*4;
					result[o]=(byte)(b/n);
					result[o+1]=(byte)(g/n);
					result[o+2]=(byte)(red/n);
					result[o+3]=(byte)(a/n);
				}
			}
			BitmapSource mosaic=BitmapSource.Create(cols,rows,96,96,PixelFormats.Bgra32,null,result,cols*4);
			mosaic.Freeze();
			this._mosaic=mosaic;
			// Each square is block image pixels wide, drawn back in canvas units from the box's
			// top-left pixel.
			this._mosaicRect=new Rect(x0/sx-this.editCanvas.TrimRect.X-left,y0/sy-this.editCanvas.TrimRect.Y-top,cols*block/sx,rows*block/sy);
		}
	}
}
