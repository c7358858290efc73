using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace ImageEditLib{
	/// <summary>
	/// The surface the tools draw on. Children 0 and 1 are not marks: 0 holds the background image
	/// (cut to TrimRect), 1 is the dark spotlight layer with holes where the spotlight shapes are.
	/// The marks follow from index 2 in drawing order. The canvas is as large as TrimRect, and mouse
	/// input on it and on the adorners goes to the current Tool.
	/// </summary>
	public class EditCanvas:Canvas{
		private Canvas backgroundLayer;
		private Image backgroundImage;
		private Path spotLayer;
		private BitmapSource backgroundSource;
		private Rect trimRect=Rect.Empty;
		private ToolType tool;
		private Tool currentTool;
		private FrameworkElement selectedElement;
		private double spotOpacity=0.5;

		// State of the current mouse gesture, shared with the tools.
		internal bool _isDown=false;
		internal Point _startPoint;
		internal FrameworkElement createdElement;

		/// <summary>
		/// Drop shadow given to every mark; a window shows or hides all shadows through its
		/// Opacity.
		/// </summary>
		public DropShadowEffect effect=new DropShadowEffect(){Color=Colors.Black,ShadowDepth=3,BlurRadius=4,Opacity=0.5};

		/// <summary>
		/// Raised when SelectedElement changes.
		/// </summary>
		public event PropertyChangedEventHandler SelectedElementChanged;

		public EditCanvas(){
			// A background makes the empty canvas take the mouse, so a press there reaches the
			// tool with the canvas as its source.
			this.Background=Brushes.Transparent;
			this.ClipToBounds=true;

			this.backgroundImage=new Image();
			this.backgroundImage.Stretch=Stretch.Fill;
			this.backgroundImage.IsHitTestVisible=false;
			this.backgroundLayer=new Canvas();
			this.backgroundLayer.ClipToBounds=true;
			this.backgroundLayer.IsHitTestVisible=false;
			this.backgroundLayer.Children.Add(this.backgroundImage);
			this.Children.Add(this.backgroundLayer);

			this.spotLayer=new Path();
			this.spotLayer.Fill=Brushes.Black;
			this.spotLayer.IsHitTestVisible=false;
			this.spotLayer.Visibility=Visibility.Collapsed;
			this.Children.Add(this.spotLayer);

			this.ShapeDefualt=new MyShapeDefualt();
			this.ShapeGroup=new MyGroup();
			this.Tool=ToolType.Pointer;

			this.MouseDown+=EditCanvas_MouseDown;
			this.MouseMove+=EditCanvas_MouseMove;
			this.MouseUp+=EditCanvas_MouseUp;
		}

		#region Properties
		/// <summary>
		/// Settings the tools give to new shapes.
		/// </summary>
		public MyShapeDefualt ShapeDefualt{get;set;}

		/// <summary>
		/// Every selected shape. With more than one, SelectedElement is this group and moves,
		/// colours, sizes and deletes them together.
		/// </summary>
		public MyGroup ShapeGroup{get;private set;}

		/// <summary>
		/// True while a shape is being created or dragged, or a thumb is dragged.
		/// </summary>
		public bool IsDragging{get;set;}

		/// <summary>
		/// The selected shape, ShapeGroup when several are selected, or null. Setting it does not
		/// change the adorners: ClearAdorner, SetAdorner and AddAdorner do.
		/// </summary>
		public FrameworkElement SelectedElement{
			get{
				return this.selectedElement;
			}
			set{
				if(this.selectedElement!=value){
					this.selectedElement=value;
					this.SelectedElementChanged?.Invoke(this,new PropertyChangedEventArgs("SelectedElement"));
				}
			}
		}

		/// <summary>
		/// What the attribute palette edits: the selection, or the defaults for new shapes when
		/// nothing is selected.
		/// </summary>
		public object SelectedElementA{
			get{
				if(this.selectedElement!=null){
					return this.selectedElement;
				}
				return this.ShapeDefualt;
			}
		}

		/// <summary>
		/// Opacity of the dark layer around the spotlights. New spotlights take it, and setting it
		/// gives it to the spotlights already drawn.
		/// </summary>
		public double SpotOpacity{
			get{
				return this.spotOpacity;
			}
			set{
				this.spotOpacity=value;
				for(int i=2;i<Children.Count;i++){
					if(isSpot(Children[i])){
						Children[i].Opacity=value;
					}
				}
				this.spotLayer.Opacity=value;
			}
		}

		/// <summary>
		/// The tool that handles the mouse. Pointer and Hand select and move; the others draw their
		/// shape once and then go back to Pointer.
		/// </summary>
		public ToolType Tool{
			get{
				return this.tool;
			}
			set{
				this.tool=value;
				this.currentTool=createTool(value);
				this.currentTool.SetCursor(this);
			}
		}

		/// <summary>
		/// The image under the marks. Setting it shows the whole image: TrimRect becomes the image's
		/// size.
		/// </summary>
		public BitmapSource BackgroundSource{
			get{
				return this.backgroundSource;
			}
			set{
				this.backgroundSource=value;
				this.backgroundImage.Source=value;
				if(value!=null){
					this.backgroundImage.Width=value.Width;
					this.backgroundImage.Height=value.Height;
					this.TrimRect=new Rect(0,0,value.Width,value.Height);
				}
			}
		}

		/// <summary>
		/// The background image itself, always whole (a VisualBrush of it paints the untrimmed image).
		/// </summary>
		public Image BackgroundImage{
			get{
				return this.backgroundImage;
			}
		}

		/// <summary>
		/// The part of the background shown, in image units. The canvas takes its size, and canvas
		/// point (0,0) shows image point (X,Y).
		/// </summary>
		public Rect TrimRect{
			get{
				return this.trimRect;
			}
			set{
				this.trimRect=value;
				Canvas.SetLeft(this.backgroundImage,-value.X);
				Canvas.SetTop(this.backgroundImage,-value.Y);
				this.backgroundLayer.Width=value.Width;
				this.backgroundLayer.Height=value.Height;
				this.Width=value.Width;
				this.Height=value.Height;
			}
		}
		#endregion

		#region Shapes
		public void AddShape(FrameworkElement element){
			if(isSpot(element) && element.Opacity!=this.spotOpacity){
				// A loaded spotlight brings its saved opacity; the layer shows the last one added.
				this.spotOpacity=element.Opacity;
			}
			Children.Add(element);
		}

		/// <summary>
		/// Removes a shape, or every member of a group, with its adorner.
		/// </summary>
		public void DeleteShape(FrameworkElement element){
			if(element==null){
				return;
			}
			MyGroup group=element as MyGroup;
			if(group!=null){
				List<FrameworkElement> members=new List<FrameworkElement>(group.members);
				foreach(FrameworkElement member in members){
					removeAdorners(member);
					ShapeGroup.remove(member);
					Children.Remove(member);
				}
			}
			else{
				removeAdorners(element);
				ShapeGroup.remove(element);
				Children.Remove(element);
			}
			if(this.selectedElement==element || (this.selectedElement==ShapeGroup && ShapeGroup.count()<2)){
				selectFromGroup();
			}
		}
		#endregion

		#region Adorners
		/// <summary>
		/// Selects one element. Pressing on a member of a selection of several keeps the selection,
		/// so that all of them are dragged. Every selected element notes where it starts from.
		/// </summary>
		public void SetAdorner(FrameworkElement element){
			if(element==null){
				ClearAdorner();
				return;
			}
			if(ShapeGroup.count()>1 && ShapeGroup.contains(element)){
				foreach(FrameworkElement member in ShapeGroup.members){
					storeOriginal(member);
				}
				SelectedElement=ShapeGroup;
				return;
			}
			ClearAdorner();
			ShapeGroup.add(element);
			addAdornerTo(element);
			storeOriginal(element);
			SelectedElement=element;
		}

		/// <summary>
		/// Adds an element to the selection.
		/// </summary>
		public void AddAdorner(FrameworkElement element){
			if(element==null || ShapeGroup.contains(element)){
				return;
			}
			ShapeGroup.add(element);
			addAdornerTo(element);
			storeOriginal(element);
			selectFromGroup();
		}

		/// <summary>
		/// Takes an element out of the selection.
		/// </summary>
		public void RemoveAdorner(FrameworkElement element){
			if(element==null){
				return;
			}
			removeAdorners(element);
			ShapeGroup.remove(element);
			selectFromGroup();
		}

		/// <summary>
		/// Ends the selection.
		/// </summary>
		public void ClearAdorner(){
			ShapeGroup.clearAdorners();
			SelectedElement=null;
		}

		private void selectFromGroup(){
			int count=ShapeGroup.count();
			if(count==0){
				SelectedElement=null;
			}
			else if(count==1){
				SelectedElement=ShapeGroup.top();
			}
			else{
				SelectedElement=ShapeGroup;
			}
		}

		/// <summary>
		/// Lines and arrows get their two end points, text a frame, every other shape four corners.
		/// </summary>
		private void addAdornerTo(FrameworkElement element){
			AdornerLayer layer=AdornerLayer.GetAdornerLayer(element);
			if(layer==null){
				return;
			}
			Adorner adorner;
			if(element is MyLine){
				adorner=new MyLineAdorner(element);
			}
			else if(element is MyTextPath){
				adorner=new MyTextAdorner(element);
			}
			else{
				adorner=new MyRectAdorner(element);
			}
			layer.Add(adorner);
		}

		private void removeAdorners(FrameworkElement element){
			AdornerLayer layer=AdornerLayer.GetAdornerLayer(element);
			if(layer==null){
				return;
			}
			Adorner[] adorners=layer.GetAdorners(element);
			if(adorners!=null){
				foreach(Adorner adorner in adorners){
					layer.Remove(adorner);
				}
			}
		}

		/// <summary>
		/// A drag moves each element by the pointer's way from _startPoint, counted from here.
		/// </summary>
		private void storeOriginal(FrameworkElement element){
			IMyShape shape=element as IMyShape;
			if(shape!=null){
				shape._originalLeft=Canvas.GetLeft(element);
				shape._originalTop=Canvas.GetTop(element);
			}
		}
		#endregion

		#region Mouse
		public void StartDragging(){
			IsDragging=true;
		}

		public void StopDragging(){
			IsDragging=false;
		}

		public void EditCanvas_MouseDown(object sender,MouseButtonEventArgs e){
			if(e.ChangedButton!=MouseButton.Left){
				return;
			}
			this.currentTool.OnMouseDown(this,e);
			if(this._isDown){
				// The gesture goes on outside the canvas until the button is released.
				CaptureMouse();
			}
		}

		public void EditCanvas_MouseMove(object sender,MouseEventArgs e){
			this.currentTool.OnMouseMove(this,e);
		}

		public void EditCanvas_MouseUp(object sender,MouseButtonEventArgs e){
			if(e.ChangedButton!=MouseButton.Left){
				return;
			}
			this.currentTool.OnMouseUp(this,e);
			this._isDown=false;
			if(IsMouseCaptured){
				ReleaseMouseCapture();
			}
		}

		private Tool createTool(ToolType type){
			switch(type){
				case ToolType.Rect:
					return new ToolRect();
				case ToolType.Rectfill:
					return new ToolRectfill();
				case ToolType.Circle:
					return new ToolCircle();
				case ToolType.Circlefill:
					return new ToolCirclefill();
				case ToolType.Line:
					return new ToolLine();
				case ToolType.Arrow:
					return new ToolArrow();
				case ToolType.Spotrect:
					return new ToolSpotrect();
				case ToolType.Spotcircle:
					return new ToolSpotcircle();
				case ToolType.Shade:
					return new ToolShade();
				case ToolType.Text:
					return new ToolText();
				default:
					// Pointer, Hand and the values that are no drawing tool select and move.
					return new ToolPointer();
			}
		}
		#endregion

		#region Spotlight
		private static bool isSpot(UIElement element){
			IMyShape shape=element as IMyShape;
			return shape!=null && (shape.MyTool==ToolType.Spotrect || shape.MyTool==ToolType.Spotcircle);
		}

		protected override Size ArrangeOverride(Size arrangeSize){
			Size size=base.ArrangeOverride(arrangeSize);
			// Spotlights that were added, moved, resized or deleted cut new holes.
			updateSpotLayer(arrangeSize);
			return size;
		}

		/// <summary>
		/// The layer darkens the whole canvas except the spotlights; without spotlights it is hidden.
		/// </summary>
		private void updateSpotLayer(Size size){
			Geometry holes=null;
			for(int i=2;i<Children.Count;i++){
				FrameworkElement element=Children[i] as FrameworkElement;
				if(element==null || !isSpot(element) || double.IsNaN(element.Width) || double.IsNaN(element.Height)){
					continue;
				}
				double left=Canvas.GetLeft(element);
				double top=Canvas.GetTop(element);
				Rect rect=new Rect(double.IsNaN(left) ? 0 : left,double.IsNaN(top) ? 0 : top,element.Width,element.Height);
				MyRectangle rectangle=element as MyRectangle;
				Geometry hole=rectangle!=null ? new RectangleGeometry(rect,rectangle.RadiusX,rectangle.RadiusY) : new EllipseGeometry(rect);
				holes=holes==null ? hole : Geometry.Combine(holes,hole,GeometryCombineMode.Union,null);
			}
			if(holes==null){
				this.spotLayer.Visibility=Visibility.Collapsed;
				return;
			}
			this.spotLayer.Data=Geometry.Combine(new RectangleGeometry(new Rect(size)),holes,GeometryCombineMode.Exclude,null);
			this.spotLayer.Opacity=this.spotOpacity;
			this.spotLayer.Visibility=Visibility.Visible;
		}
		#endregion
	}
}
