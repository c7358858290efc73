using System.Windows;

namespace QuadaNorLib
{
	/// <summary>
	/// Base of the program's editor and sync windows. The analytics behaviour they use
	/// (ScreenName, GaSendScreenName, GaSendEvent, Tracker) comes from GoogleAnalyticsWindow.
	/// </summary>
	public class MyWindow : GoogleAnalyticsWindow
	{
	}
}
