/*
 * Registers this NSWindow subclass with the Objective-C runtime and supplies its native-handle and
 * coder constructors.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("dlg2Buttons")]
	public partial class dlg2Buttons : NSWindow
	{
		public dlg2Buttons (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public dlg2Buttons (NSCoder coder) : base (coder)
		{
		}
	}
}
