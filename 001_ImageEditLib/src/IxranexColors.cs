using System;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ImageEditLib{
	/// <summary>
	/// One palette colour as it is saved in a marking: Color1 is the colour of the mark, Color2 the
	/// contrasting colour drawn around text.
	/// </summary>
	public class IxranexColor{
		public string Color1;
		public string Color2;

		public IxranexColor(string color1,string color2){
			this.Color1=color1;
			this.Color2=color2;
		}
	}

	/// <summary>
	/// The palette. Array is indexed by (int)MyColor, so its order is the order of MyColor, and
	/// MyColor.None has no entry.
	/// </summary>
	public static class IxranexColors{
		public static readonly IxranexColor[] Array=new IxranexColor[]{
			new IxranexColor("#A52A2A","#FFFFFF"),	// Brown
			new IxranexColor("#FF0000","#FFFFFF"),	// Red
			new IxranexColor("#FF8C00","#FFFFFF"),	// Orange
			new IxranexColor("#FFFF00","#000000"),	// Yellow
			new IxranexColor("#90EE90","#000000"),	// LightGreen
			new IxranexColor("#008000","#FFFFFF"),	// Green
			new IxranexColor("#00FFFF","#000000"),	// Cyan
			new IxranexColor("#FFC0CB","#000000"),	// Pink
			new IxranexColor("#0000FF","#FFFFFF"),	// Blue
			new IxranexColor("#FFFFFF","#000000"),	// White
			new IxranexColor("#800080","#FFFFFF"),	// Purple
			new IxranexColor("#808080","#FFFFFF"),	// Gray
			new IxranexColor("#000000","#FFFFFF")	// Black
		};

		/// <summary>
		/// Maps a saved color1 back to its MyColor, ignoring case. A string that is not in the
		/// palette gives MyColor.None, which leaves the shape's brushes as they are.
		/// </summary>
		public static MyColor getIxranexColor(string color1){
			for(int i=0;i<Array.Length;i++){
				if(string.Equals(Array[i].Color1,color1,StringComparison.OrdinalIgnoreCase)){
					return (MyColor)i;
				}
			}
			return MyColor.None;
		}

		internal static SolidColorBrush getBrush(string color){
			SolidColorBrush brush=new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// Paints a shape in its colour the way its tool draws: outlines stroke, filled shapes fill,
		/// arrows stroke the line and fill the head, text fills in Color1 with a Color2 outline.
		/// Spotlights keep the transparent brushes their tool gives them.
		/// </summary>
		internal static void paint(Shape shape,ToolType tool,MyColor color){
			if(color==MyColor.None){
				return;
			}
			IxranexColor c=Array[(int)color];
			switch(tool){
				case ToolType.Rect:
				case ToolType.Circle:
				case ToolType.Line:
					shape.Stroke=getBrush(c.Color1);
					shape.Fill=null;
					break;
				case ToolType.Arrow:
					shape.Stroke=getBrush(c.Color1);
					shape.Fill=getBrush(c.Color1);
					break;
				case ToolType.Rectfill:
				case ToolType.Circlefill:
					shape.Stroke=null;
					shape.Fill=getBrush(c.Color1);
					break;
				case ToolType.Text:
					shape.Stroke=getBrush(c.Color2);
					shape.Fill=getBrush(c.Color1);
					break;
			}
		}
	}
}
