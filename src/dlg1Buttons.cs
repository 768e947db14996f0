/*
 * Registers this NSWindow subclass with the Objective-C runtime and supplies its native-handle and
 * coder constructors.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("dlg1Buttons")]
	public partial class dlg1Buttons : NSWindow
	{
		public dlg1Buttons (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public dlg1Buttons (NSCoder coder) : base (coder)
		{
		}
	}
}
