using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuadaNorLib
{
	/// <summary>
	/// Minimize, maximize/restore and close buttons for a window that draws its own caption
	/// (IxranexWindow). The buttons (Themes/Generic.xaml) send the SystemCommands, handled here
	/// for the window that holds the control.
	/// </summary>
	public class CaptionButtons : Control
	{
		static CaptionButtons()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(CaptionButtons), new FrameworkPropertyMetadata(typeof(CaptionButtons)));
		}

		public CaptionButtons()
		{
			CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, OnMinimizeWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, OnMaximizeWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.RestoreWindowCommand, OnRestoreWindow));
			CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, OnCloseWindow));
		}

		void OnMinimizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = Window.GetWindow(this);
			if(window != null) SystemCommands.MinimizeWindow(window);
		}

		void OnMaximizeWindow(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = Window.GetWindow(this);
			if(window != null) SystemCommands.MaximizeWindow(window);
		}

		void OnRestoreWindow(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = Window.GetWindow(this);
			if(window != null) SystemCommands.RestoreWindow(window);
		}

		void OnCloseWindow(object sender, ExecutedRoutedEventArgs e)
		{
			Window window = Window.GetWindow(this);
			if(window != null) SystemCommands.CloseWindow(window);
		}
	}
}
