/*
 * Registered partial NSView subclass whose native-handle and initWithCoder: constructors only pass
 * to the base view.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm030SDFormat")]
	public partial class frm030SDFormat : NSView
	{
		public frm030SDFormat (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm030SDFormat (NSCoder coder) : base (coder)
		{
		}
	}
}
