/*
 * Registers this NSWindow subclass with the Objective-C runtime, supplying the native-handle and
 * coder constructors it needs.
 */
using System;

using Foundation;
using AppKit;

namespace mapUpdate
{
	[Register ("dlgResumptionConf")]
	public partial class dlgResumptionConf : NSWindow
	{
		public dlgResumptionConf (IntPtr handle) : base (handle)
		{
		}

		[Export ("initWithCoder:")]
		public dlgResumptionConf (NSCoder coder) : base (coder)
		{
		}
	}
}
