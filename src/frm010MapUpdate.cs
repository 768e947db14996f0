/*
 * Registers this NSView subclass with the Objective-C runtime and supplies its native-handle and
 * coder constructors.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm010MapUpdate")]
	public partial class frm010MapUpdate : NSView
	{
		public frm010MapUpdate (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm010MapUpdate (NSCoder coder) : base (coder)
		{
		}
	}
}
