/*
 * Registers this NSView subclass with the Objective-C runtime and supplies its native-handle and
 * coder constructors.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm001VerUp")]
	public partial class frm001VerUp : NSView
	{
		public frm001VerUp (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm001VerUp (NSCoder coder) : base (coder)
		{
		}
	}
}
