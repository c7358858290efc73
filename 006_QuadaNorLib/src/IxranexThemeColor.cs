using System;
using System.Windows.Media;

namespace QuadaNorLib
{
	/// <summary>
	/// Theme colours, named by their RGB value.
	/// </summary>
	public static class IxranexThemeColor
	{
		// dark orange
		public static readonly Color _FF8C00 = Color.FromRgb(0xFF, 0x8C, 0x00);
	}
}
