/*
 * Office tri-state values; the unset members count up by one, so msoFalse is 0 and
 * msoTriStateMixed is -2.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Office.Core
{
	[TypeIdentifier("2df8d04c-5bfa-101b-bde5-00aa0044de52", "Microsoft.Office.Core.MsoTriState")]
	public enum MsoTriState
	{
		msoTrue = -1,
		msoFalse,
		msoCTrue,
		msoTriStateToggle = -3,
		msoTriStateMixed
	}
}
