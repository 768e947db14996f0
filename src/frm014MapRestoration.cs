/*
 * Registered partial NSView subclass whose two constructors, for a native handle and for
 * initWithCoder:, only pass to the base view.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm014MapRestoration")]
	public partial class frm014MapRestoration : NSView
	{
		public frm014MapRestoration (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm014MapRestoration (NSCoder coder) : base (coder)
		{
		}
	}
}
