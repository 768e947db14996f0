/*
 * Registered partial NSWindow subclass whose two constructors, for a native handle and for
 * initWithCoder:, only pass to the base window.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm018Maintenance")]
	public partial class frm018Maintenance : NSWindow
	{
		public frm018Maintenance (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm018Maintenance (NSCoder coder) : base (coder)
		{
		}
	}
}
