using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace QuadaNorLib
{
	/// <summary>
	/// The main window: it has no system caption and draws its own (CaptionButtons in its
	/// content). The frame keeps its resize borders; a press in the caption band that no control
	/// takes moves the window, and a double click there maximizes or restores it.
	/// </summary>
	public class IxranexWindow : MyWindow
	{
		const int SM_CXPADDEDBORDER = 92;

		[DllImport("user32.dll")]
		static extern int GetSystemMetrics(int nIndex);

		public IxranexWindow()
		{
			WindowChrome.SetWindowChrome(this, new WindowChrome
			{
				CaptionHeight = 0,
				ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
				GlassFrameThickness = new Thickness(0),
				CornerRadius = new CornerRadius(0),
				UseAeroCaptionButtons = false
			});
		}

		protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			base.OnMouseLeftButtonDown(e);
			if(e.Handled)
			{
				return;
			}
			double captionBand = SystemParameters.WindowCaptionHeight + SystemParameters.WindowResizeBorderThickness.Top + BorderThickness.Top;
			if(e.GetPosition(this).Y > captionBand)
			{
				return;
			}
			if(e.ClickCount == 2)
			{
				if(ResizeMode == ResizeMode.CanResize || ResizeMode == ResizeMode.CanResizeWithGrip)
				{
					WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
				}
			}
			else
			{
				DragMove();
			}
			e.Handled = true;
		}

		/// <summary>
		/// Without the system caption a maximized window reaches past the screen by its frame
		/// (resize border plus padded border); the window's border keeps the content on the screen.
		/// </summary>
		protected override void OnStateChanged(EventArgs e)
		{
			if(WindowState == WindowState.Maximized)
			{
				Thickness frame = SystemParameters.WindowResizeBorderThickness;
				DpiScale dpi = VisualTreeHelper.GetDpi(this);
				double paddedX = GetSystemMetrics(SM_CXPADDEDBORDER) / dpi.DpiScaleX;
				double paddedY = GetSystemMetrics(SM_CXPADDEDBORDER) / dpi.DpiScaleY;
				BorderThickness = new Thickness(frame.Left + paddedX, frame.Top + paddedY, frame.Right + paddedX, frame.Bottom + paddedY);
			}
			else
			{
				BorderThickness = new Thickness(0);
			}
			base.OnStateChanged(e);
		}
	}
}
