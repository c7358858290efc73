using System;
using System.Windows;
using System.Windows.Media;

namespace ImageEditLib{
	/// <summary>
	/// A MyLine with a filled head at (X2,Y2). Being a MyLine, the line tool and MyLineAdorner move
	/// and resize it the same way.
	/// </summary>
	public class MyArrow:MyLine{

		public MyArrow(){
			// Round joins keep the tip of a wide head from growing a long mitre.
			this.StrokeLineJoin=PenLineJoin.Round;
		}

		protected override Geometry DefiningGeometry{
			get{
				Point p1=new Point(X1,Y1);
				Point p2=new Point(X2,Y2);
				Vector d=p2-p1;
				double length=d.Length;
				// The head grows with the line width: 3 widths long, never under 12.
				double headLength=Math.Max(GetStrokeThickness()*3,12.0);
				if(length==0.0){
					return new LineGeometry(p1,p2);
				}
				d/=length;
				Vector n=new Vector(-d.Y,d.X);
				// A line shorter than its head is all head.
				if(headLength>length){
					headLength=length;
				}
				Point baseCenter=p2-d*headLength;
				double halfWidth=headLength*0.6;

				PathGeometry geometry=new PathGeometry();
				PathFigure shaft=new PathFigure(p1,new PathSegment[]{new LineSegment(baseCenter,true)},false);
				shaft.IsFilled=false;
				geometry.Figures.Add(shaft);
				PathFigure head=new PathFigure(p2,new PathSegment[]{
					new LineSegment(baseCenter+n*halfWidth,true),
					new LineSegment(baseCenter-n*halfWidth,true)
				},true);
				head.IsFilled=true;
				geometry.Figures.Add(head);
				return geometry;
			}
		}
	}
}
