/*
 * Turns IxranexShape records into editable shapes for an EditCanvas. Each create method casts the
 * record to its own subtype and throws a bare Exception if any coordinate is NaN or infinite. It
 * then moves the coordinates into canvas space by subtracting the trim origin given to the
 * constructor. Rectangles and ellipses take a bounding box from two corner points via getXYWH.
 * Lines and arrows sit at their smaller corner with endpoints made relative to it. Drawing shapes
 * get tool type, stroke size, dash, color, cursor and the canvas effect, while spot shapes are
 * transparent with opacity taken from the record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Net;

namespace ImageEditLib{
	public class MyShapeLib{

		/// <summary>
		/// Trim origin in source coordinates, subtracted from every x and y. For example, a
		/// coordinate of 150 with trim_x 100 gives Left 50.
		/// </summary>
		private double trim_x;
		private double trim_y;
		private double trim_w;
		private double trim_h;
		/// <summary>
		/// Its effect is assigned to every shape except the spot shapes.
		/// </summary>
		private EditCanvas myCanvas;

		public MyShapeLib(EditCanvas canvas,double x=0,double y=0,double w=0,double h=0){
			this.myCanvas=canvas;
			this.trim_x=x;
			this.trim_y=y;
			this.trim_w=w;
			this.trim_h=h;
		}

		public MyTextPath createText(IxranexShape v){
			// A record of another subtype makes this null, and the first member access then
			// throws.
			var _v=v as IxranexShapeText;

			// A null or empty string is rejected before any shape is created.
			if(string.IsNullOrEmpty(_v._string)){
				throw new Exception();
			}

			// Every coordinate is checked, but only the first two set the position.
			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetText=new MyTextPath();
			targetText.MyTool=ToolType.Text;
			targetText.FontFamily=new FontFamily("Meiryo");
			targetText.FontStretch=FontStretches.Expanded;
			Canvas.SetLeft(targetText,_v.coords[0]-this.trim_x);
			Canvas.SetTop(targetText,_v.coords[1]-this.trim_y);
			targetText.MySize=_v.size;
			// The string is URL-decoded, so "%20" and "+" both become spaces.
			targetText.Text=WebUtility.UrlDecode(_v._string);
			targetText.MyStrokewidth=_v.strokewidth;
			targetText.MyLineDashed=_v.linedashed;
			targetText.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetText.Cursor=Cursors.ScrollAll;
			targetText.Effect=this.myCanvas.effect;

			return targetText;

		}

		public MyRectangle createRect(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeRect;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetRect=new MyRectangle();
			targetRect.MyTool=ToolType.Rect;

			// Corners go in untrimmed. Only left and top are shifted afterwards, because width and
			// height are differences and do not change.
			getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetRect,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetRect,x_y_w_h[1]-this.trim_y);
			targetRect.Width=x_y_w_h[2];
			targetRect.Height=x_y_w_h[3];
			// MySize becomes the stroke thickness through the base class.
			targetRect.MySize=_v.size;
			targetRect.MyLineDashed=_v.linedashed;
			targetRect.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetRect.Cursor=Cursors.ScrollAll;
			targetRect.Effect=this.myCanvas.effect;

			return targetRect;
		}

		public MyRectangle createRectfill(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeRectfill;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetRect=new MyRectangle();
			// Apart from the record subtype and the Rectfill tool value, this matches createRect.
			targetRect.MyTool=ToolType.Rectfill;

			getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetRect,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetRect,x_y_w_h[1]-this.trim_y);
			targetRect.Width=x_y_w_h[2];
			targetRect.Height=x_y_w_h[3];
			targetRect.MySize=_v.size;
			targetRect.MyLineDashed=_v.linedashed;
			targetRect.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetRect.Cursor=Cursors.ScrollAll;
			targetRect.Effect=this.myCanvas.effect;

			return targetRect;
		}

		public MyEllipse createCircle(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeCircle;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetEllipse=new MyEllipse();
			// The ellipse fills the bounding box of the two corner points.
			targetEllipse.MyTool=ToolType.Circle;

      getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetEllipse,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetEllipse,x_y_w_h[1]-this.trim_y);
			targetEllipse.Width=x_y_w_h[2];
			targetEllipse.Height=x_y_w_h[3];
			targetEllipse.MySize=_v.size;
			targetEllipse.MyLineDashed=_v.linedashed;
			targetEllipse.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetEllipse.Cursor=Cursors.ScrollAll;
			targetEllipse.Effect=this.myCanvas.effect;

			return targetEllipse;
		}

		public MyEllipse createCirclefill(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeCirclefill;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetEllipse=new MyEllipse();
			// Apart from the record subtype and the Circlefill tool value, this matches
			// createCircle.
			targetEllipse.MyTool=ToolType.Circlefill;

      getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetEllipse,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetEllipse,x_y_w_h[1]-this.trim_y);
			targetEllipse.Width=x_y_w_h[2];
			targetEllipse.Height=x_y_w_h[3];
			targetEllipse.MySize=_v.size;
			targetEllipse.MyLineDashed=_v.linedashed;
			targetEllipse.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetEllipse.Cursor=Cursors.ScrollAll;
			targetEllipse.Effect=this.myCanvas.effect;

			return targetEllipse;
		}

		public MyLine createLine(IxranexShape v){
			var _v=v as IxranexShapeLine;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetLine=new MyLine();
			targetLine.MyTool=ToolType.Line;
			var x1=_v.coords[0]-this.trim_x;
			var y1=_v.coords[1]-this.trim_y;
			var x2=_v.coords[2]-this.trim_x;
			var y2=_v.coords[3]-this.trim_y;

			// The line is placed at its smaller corner and both endpoints are made relative to it,
			// keeping their order. For example, (30,80)-(10,20) with zero trim gives Left 10, Top
			// 20, X1=20, Y1=60, X2=0, Y2=0.
			var xmin=Math.Min(x1,x2);
			var ymin=Math.Min(y1,y2);
			var left=xmin;
			var top=ymin;
			x1-=left;
			y1-=top;
			x2-=left;
			y2-=top;

			Canvas.SetLeft(targetLine,left);
			Canvas.SetTop(targetLine,top);
			targetLine.MySize=_v.size;
			targetLine.MyLineDashed=_v.linedashed;
			targetLine.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetLine.X1=x1;
			targetLine.Y1=y1;
			targetLine.X2=x2;
			targetLine.Y2=y2;
			targetLine.Cursor=Cursors.ScrollAll;
			targetLine.Effect=this.myCanvas.effect;

			return targetLine;
		}

		public MyArrow createArrow(IxranexShape v){
			var _v=v as IxranexShapeArrow;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			var targetArrow=new MyArrow();
			targetArrow.MyTool=ToolType.Arrow;
			var x1=_v.coords[0]-this.trim_x;
			var y1=_v.coords[1]-this.trim_y;
			var x2=_v.coords[2]-this.trim_x;
			var y2=_v.coords[3]-this.trim_y;

			// Same placement as createLine, so X2,Y2 always stays the record's second point.
			var xmin=Math.Min(x1,x2);
			var ymin=Math.Min(y1,y2);
			var left=xmin;
			var top=ymin;
			x1-=left;
			y1-=top;
			x2-=left;
			y2-=top;

			Canvas.SetLeft(targetArrow,left);
			Canvas.SetTop(targetArrow,top);
			targetArrow.MySize=_v.size;
			targetArrow.MyLineDashed=_v.linedashed;
			targetArrow.MyEnumColor=IxranexColors.getIxranexColor(_v.color1);
			targetArrow.X1=x1;
			targetArrow.Y1=y1;
			targetArrow.X2=x2;
			targetArrow.Y2=y2;
			targetArrow.Cursor=Cursors.ScrollAll;
			targetArrow.Effect=this.myCanvas.effect;

			return targetArrow;
		}

		public MyRectangle createSpotRect(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeSpotRect;

			if(
				this.checkNaN(_v.coords)
			){
				throw new Exception();
			}

			var targetSpotRect=new MyRectangle();
			targetSpotRect.MyTool=ToolType.Spotrect;
			// For spot rectangles the record's size becomes the corner radius, and MySize is not
			// set.
			targetSpotRect.RadiusX=_v.size;
			targetSpotRect.RadiusY=_v.size;

			getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetSpotRect,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetSpotRect,x_y_w_h[1]-this.trim_y);
			targetSpotRect.Width=x_y_w_h[2];
			targetSpotRect.Height=x_y_w_h[3];
			// Stroke and fill are transparent and the thickness is 0, so GetPen returns null.
			// Opacity comes from alpha, and no canvas effect is assigned.
			targetSpotRect.Stroke=Brushes.Transparent;
			targetSpotRect.StrokeThickness=0;
			targetSpotRect.Fill=Brushes.Transparent;
			targetSpotRect.Cursor=Cursors.ScrollAll;
			targetSpotRect.Opacity=_v.alpha;

			return targetSpotRect;
		}

		public MyEllipse createSpotCircle(IxranexShape v){
			var x_y_w_h=new double[4];
			var _v=v as IxranexShapeSpotCircle;

			if(this.checkNaN(_v.coords)){
				throw new Exception();
			}

			// Built like createSpotRect but without corner radii.
			var targetSpotEllipse=new MyEllipse();
			targetSpotEllipse.MyTool=ToolType.Spotcircle;

      getXYWH(_v.coords,x_y_w_h);

			Canvas.SetLeft(targetSpotEllipse,x_y_w_h[0]-this.trim_x);
			Canvas.SetTop(targetSpotEllipse,x_y_w_h[1]-this.trim_y);
			targetSpotEllipse.Width=x_y_w_h[2];
			targetSpotEllipse.Height=x_y_w_h[3];
			targetSpotEllipse.Stroke=Brushes.Transparent;
			targetSpotEllipse.StrokeThickness=0;
			targetSpotEllipse.Fill=Brushes.Transparent;
			targetSpotEllipse.Cursor=Cursors.ScrollAll;
			targetSpotEllipse.Opacity=_v.alpha;

			return targetSpotEllipse;
		}

		private bool checkNaN(IEnumerable<double> a){
			var checked_ans=false;
			// Returns true at the first NaN or infinity. An empty sequence gives false.
			foreach(var i in a){
				if(Double.IsInfinity(i) || Double.IsNaN(i)){
					checked_ans=true;
					break;
				}
			}
			return checked_ans;
		}

		private void getXYWH(List<double> coords,double[] xywh){

			// Needs at least four entries: the first corner, then the opposite corner.
			var xleft=coords[0];
			var ytop=coords[1];
			var xlast=coords[2];
			var ylast=coords[3];

			xywh[0]=xleft<xlast ? xleft : xlast;
			xywh[1]=ytop<ylast ? ytop : ylast;
			// The +1 counts both end pixels, so equal points give a 1 x 1 box. For example,
			// (10,20) and (4,30) give x 4, y 20, w 7, h 11.
			xywh[2]=Math.Abs(xlast-xleft)+1;
			xywh[3]=Math.Abs(ylast-ytop)+1;

		}


	}
}
