/*
 * Registers this NSView subclass with the Objective-C runtime and supplies its native-handle and
 * coder constructors.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm007MapInfo")]
	public partial class frm007MapInfo : NSView
	{
		public frm007MapInfo (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm007MapInfo (NSCoder coder) : base (coder)
		{
		}
	}
}
