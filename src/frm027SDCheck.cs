/*
 * Registered partial NSView subclass whose native-handle and initWithCoder: constructors only pass
 * to the base view.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("frm027SDCheck")]
	public partial class frm027SDCheck : NSView
	{
		public frm027SDCheck (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public frm027SDCheck (NSCoder coder) : base (coder)
		{
		}
	}
}
